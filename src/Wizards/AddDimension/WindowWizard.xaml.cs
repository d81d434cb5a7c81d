/*
 * Runs a modal wizard that steps through five pages by an integer index. The wizard holds the
 * user's choices in public fields that the pages read and write. Next asks the current page to
 * verify, which also stores its values, before advancing. Previous goes back without verifying.
 * The Cube and DataClass pages are cached and reused; the later pages are created anew on each
 * visit.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.AddDimension
{
    public partial class WindowWizard : Window
    {
        //================================
        // Private Variables
        //================================
        private int currentPageIndex = PageIndex.Cube;
        /// <summary>
        /// Supplied by the caller before ShowDialog; PageCube reads DTCubeList to fill its list.
        /// </summary>
        private DataTable _dtCubeList = null;
        private DataTable _dtCubeWithDimList = null;
        /// <summary>
        /// Kept between visits so the cube selection survives moving back and forth.
        /// </summary>
        private PageCube _pageCube = null;
        /// <summary>
        /// Cached so its loaded data-class list can be reused; GotoFirstPage drops it to force a
        /// fresh page.
        /// </summary>
        private PageDataClass _pageDataClass = null;

        //================================
        // Public Variables
        //================================
        public Action<string, string> onDimensionAdded;
        /// <summary>
        /// Written by PageCube.VerifyPage and read by PageDataClass to choose or reuse its
        /// data-class list.
        /// </summary>
        public string CubeName = string.Empty;
        public string DataClassName = string.Empty;
        /// <summary>
        /// PageDataClass compares the new id against this before overwriting it, to decide whether
        /// DimensionName must be cleared.
        /// </summary>
        public string DataClassId = string.Empty;
        public string DimensionName = string.Empty;

        //================================
        // Constructor
        //================================
        public WindowWizard()
        {
            InitializeComponent();
        }

        public DataTable DTCubeWithDimList
        {
            get { return _dtCubeWithDimList; }
            set { _dtCubeWithDimList = value; }
        }

        public DataTable DTCubeList
        {
            get { return _dtCubeList; }
            set { _dtCubeList = value; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.RenderCurrentPage();
        }

        /// <summary>
        /// Highlights the label for the current step and shows that step's page. Pages may then
        /// override these button states from their Loaded handlers via SetBtnPreviousNextCancel.
        /// Any index outside 0–4 closes the window with DialogResult true.
        /// </summary>
        public void RenderCurrentPage()
        {
            if (currentPageIndex == PageIndex.Cube)
            {
                btnPrevious.IsEnabled = false;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.PaleGoldenrod);
                lblDataClass.Background = new SolidColorBrush(Colors.Transparent);
                lblDimension.Background = new SolidColorBrush(Colors.Transparent);
                lblSummary.Background = new SolidColorBrush(Colors.Transparent);
                lblFinish.Background = new SolidColorBrush(Colors.Transparent);

                if (_pageCube == null)
                {
                    _pageCube = new PageCube();
                    _pageCube.thisWizard = this;
                }

                frameConfigPage.Navigate(_pageCube);
            }
            else if (currentPageIndex == PageIndex.DataClass)
            {
                btnPrevious.IsEnabled = true;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.Transparent);
                lblDataClass.Background = new SolidColorBrush(Colors.PaleGoldenrod);
                lblDimension.Background = new SolidColorBrush(Colors.Transparent);
                lblSummary.Background = new SolidColorBrush(Colors.Transparent);
                lblFinish.Background = new SolidColorBrush(Colors.Transparent);

                if (_pageDataClass == null)
                {
                    _pageDataClass = new PageDataClass();
                    _pageDataClass.thisWizard = this;
                }

                frameConfigPage.Navigate(_pageDataClass);
            }
            else if (currentPageIndex == PageIndex.Dimensions)
            {
                btnPrevious.IsEnabled = true;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.Transparent);
                lblDataClass.Background = new SolidColorBrush(Colors.Transparent);
                lblDimension.Background = new SolidColorBrush(Colors.PaleGoldenrod);
                lblSummary.Background = new SolidColorBrush(Colors.Transparent);
                lblFinish.Background = new SolidColorBrush(Colors.Transparent);

                // A fresh page on each visit, so it rebuilds its state from the wizard's fields
                // each time.
                PageDimension page = new PageDimension();
                page.thisWizard = this;
                frameConfigPage.Navigate(page);
            }
            else if (currentPageIndex == PageIndex.Summary)
            {
                btnPrevious.IsEnabled = true;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.Transparent);
                lblDataClass.Background = new SolidColorBrush(Colors.Transparent);
                lblDimension.Background = new SolidColorBrush(Colors.Transparent);
                lblSummary.Background = new SolidColorBrush(Colors.PaleGoldenrod);
                lblFinish.Background = new SolidColorBrush(Colors.Transparent);

                PageSummary page = new PageSummary();
                page.thisWizard = this;
                frameConfigPage.Navigate(page);
            }
            else if (currentPageIndex == PageIndex.Finish)
            {
                btnPrevious.IsEnabled = true;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.Transparent);
                lblDataClass.Background = new SolidColorBrush(Colors.Transparent);
                lblDimension.Background = new SolidColorBrush(Colors.Transparent);
                lblSummary.Background = new SolidColorBrush(Colors.Transparent);
                lblFinish.Background = new SolidColorBrush(Colors.PaleGoldenrod);

                PageFinish page = new PageFinish();
                page.thisWizard = this;
                frameConfigPage.Navigate(page);
            }
            else
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// Casts the frame content to the page type for the current index, so it relies on the
        /// frame already showing that page. The Finish index falls through to false, so Next does
        /// not advance from there.
        /// </summary>
        private bool VerifyCurrentPage()
        {
            if (currentPageIndex == PageIndex.Cube)
            {
                PageCube page = (PageCube)frameConfigPage.Content;
                return page.VerifyPage();
            }
            else if (currentPageIndex == PageIndex.DataClass)
            {
                PageDataClass page = (PageDataClass)frameConfigPage.Content;
                return page.VerifyPage();
            }
            else if (currentPageIndex == PageIndex.Dimensions)
            {
                PageDimension page = (PageDimension)frameConfigPage.Content;
                return page.VerifyPage();
            }
            else if (currentPageIndex == PageIndex.Summary)
            {
                PageSummary page = (PageSummary)frameConfigPage.Content;
                return page.VerifyPage();
            }
            else
                return false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // Not verified; it relies on Previous being disabled on the Cube page, where both
            // RenderCurrentPage and PageCube turn it off.
            currentPageIndex--;
            RenderCurrentPage();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (VerifyCurrentPage())
            {
                currentPageIndex++;
                RenderCurrentPage();
            }
        }

        /// <summary>
        /// A value of 1 enables a button and any other value disables it. For example, (1, 0, 1)
        /// allows Previous and Cancel but not Next.
        /// </summary>
        public void SetBtnPreviousNextCancel(int PreviousState, int NextState, int CancelState)
        {
            btnPrevious.IsEnabled = PreviousState == 1;
            btnNext.IsEnabled = NextState == 1;
            btnCancel.IsEnabled = CancelState == 1;
        }

        /// <summary>
        /// Clears every choice and drops the cached data-class page, but keeps the cube page, then
        /// shows the Cube step with the button labelled "Cancel" again.
        /// </summary>
        public void GotoFirstPage()
        {
            _pageDataClass = null;
            CubeName = string.Empty;
            DataClassName = string.Empty;
            DataClassId = string.Empty;
            DimensionName = string.Empty;
            btnCancel.Content = "Cancel";
            currentPageIndex = PageIndex.Cube;
            RenderCurrentPage();
        }

        /// <summary>
        /// Consecutive integer constants, so incrementing or decrementing currentPageIndex moves to
        /// the adjacent step.
        /// </summary>
        public struct PageIndex
        {
            public const int Cube = 0;
            public const int DataClass = 1;
            public const int Dimensions = 2;
            public const int Summary = 3;
            public const int Finish = 4;
        }

    }
}
