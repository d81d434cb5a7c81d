/*
 * Hosts the remove-dimension wizard. A frame shows one page at a time, chosen by currentPageIndex,
 * while the step labels highlight the current step and Previous/Next move the index. Next advances
 * only when the current page's VerifyPage returns true. The pages read and write CubeName,
 * DimensionName and the cube tables through this window. The cube and dimension pages are cached
 * between visits, while the summary and finish pages are recreated on each visit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.RemoveDimension
{
    public partial class WindowWizard : Window
    {
        #region Public Variables
        
        public string CubeName = string.Empty;

        public string DimensionName = string.Empty;

        public Action<string, string> onDimensionRemoved;
        #endregion
        
        #region Private Variables
        /// <summary>
        /// Index 0 is cube, 1 dimension, 2 summary and 3 finish; any other value makes
        /// RenderCurrentPage close the dialog with DialogResult true.
        /// </summary>
        private int currentPageIndex = 0;

        private DataTable _dtCubeWithDimList = null;
        private DataTable _dtCubeList = null;
        private PageCube _pageCube = null;
        private PageDimension _pageDimension = null;
        #endregion
        
        #region Accessors

        /// <summary>
        /// Null until a caller assigns it. PageCube reads this table when it loads with an empty
        /// list, so it must be set before the window is shown.
        /// </summary>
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

        #endregion
        
        #region Constructor
        public WindowWizard()
        {
            InitializeComponent();
        }
        #endregion
        
        #region Control Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the page for the starting index, which is 0 unless it has been changed before
            // loading.
            RenderCurrentPage();
        }

        #endregion

        #region Private Methods
        public void RenderCurrentPage()
        {
            // These button states apply before navigation; PageCube's Loaded handler runs
            // afterwards and resets them from its item count.
            if (currentPageIndex == 0)
            {
                btnPrevious.IsEnabled = false;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.PaleGoldenrod);
                lblDimension.Background = new SolidColorBrush(Colors.Transparent);
                lblSummary.Background = new SolidColorBrush(Colors.Transparent);
                lblFinish.Background = new SolidColorBrush(Colors.Transparent);

                // Reusing the cached page keeps its controls and selection when the user comes
                // back with Previous.
                if (_pageCube == null)
                {
                    _pageCube = new PageCube();                    
                    _pageCube.thisWizard = this;
                }
                this.frameConfigPage.Navigate(_pageCube);
            }
            else if (currentPageIndex == 1)
            {
                btnPrevious.IsEnabled = true;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.Transparent);
                lblDimension.Background = new SolidColorBrush(Colors.PaleGoldenrod);
                lblSummary.Background = new SolidColorBrush(Colors.Transparent);
                lblFinish.Background = new SolidColorBrush(Colors.Transparent);
                if (_pageDimension == null)
                {
                    _pageDimension = new PageDimension();                    
                    _pageDimension.thisWizard = this;
                }
                this.frameConfigPage.Navigate(_pageDimension);
            }
            else if (currentPageIndex == 2)
            {
                btnPrevious.IsEnabled = true;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.Transparent);
                lblDimension.Background = new SolidColorBrush(Colors.Transparent);
                lblSummary.Background = new SolidColorBrush(Colors.PaleGoldenrod);
                lblFinish.Background = new SolidColorBrush(Colors.Transparent);

                // A new instance is created on every visit to this step, so nothing from an
                // earlier visit carries over.
                PageSummary ps = new PageSummary();                
                ps.thisWizard = this;
                this.frameConfigPage.Navigate(ps);
            }
            else if (currentPageIndex == 3)
            {
                btnPrevious.IsEnabled = true;
                btnNext.IsEnabled = true;

                lblCube.Background = new SolidColorBrush(Colors.Transparent);
                lblDimension.Background = new SolidColorBrush(Colors.Transparent);
                lblSummary.Background = new SolidColorBrush(Colors.Transparent);
                lblFinish.Background = new SolidColorBrush(Colors.PaleGoldenrod);

                PageFinish pf = new PageFinish();                
                pf.thisWizard = this;
                this.frameConfigPage.Navigate(pf);
            }
            else
            {
                this.DialogResult = true;
                this.Close();
            }
        }
        
        /// <summary>
        /// Casts the frame's content to the page type expected at this index, so the frame must
        /// already show that page. Index 3 and above return false, so Next never leaves the finish
        /// page.
        /// </summary>
        private bool VerifyCurrentPage()
        {
            if (currentPageIndex == 0)
            {
                PageCube pageCube = (PageCube)frameConfigPage.Content;
                return pageCube.VerifyPage();
            }
            else if (currentPageIndex == 1)
            {
                PageDimension pageDimension = (PageDimension)frameConfigPage.Content;
                return pageDimension.VerifyPage();
            }
            else if (currentPageIndex == 2)
            {
                PageSummary pageSummary = (PageSummary)frameConfigPage.Content;
                return pageSummary.VerifyPage();
            }
            return false;
        }
        #endregion        

        #region Button Event Handlers
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // Going back skips verification. Previous is disabled at index 0, so this button does
            // not take the index below 0.
            currentPageIndex--;            
            RenderCurrentPage();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            //Verify current page if ready to go to next page
            if (VerifyCurrentPage())
            {
                currentPageIndex++;
                RenderCurrentPage();
            }
        }
        #endregion

        #region Public Methods

        public void SetBtnPreviousNextCancel(int PreviousState, int NextState, int CancelState)
        {
            // Only the value 1 enables a button; 0, 2 or -1 all disable it.
            btnPrevious.IsEnabled = (PreviousState == 1);
            btnNext.IsEnabled = (NextState == 1);
            btnCancel.IsEnabled = (CancelState == 1);
        }

        public void SetBtnPreviousNextCancel(bool PreviousState, bool NextState, bool CancelState)
        {
            SetBtnPreviousNextCancel(PreviousState ? 1 : 0, NextState ? 1 : 0, CancelState ? 1 : 0);
        }

        public void GotoFirstPage()
        {
            // Dropping the cached pages forces new instances, so PageCube repopulates from the
            // current DTCubeWithDimList and earlier selections are lost.
            _pageCube = null;
            _pageDimension = null;
            CubeName = string.Empty;
            DimensionName = string.Empty;
            // Restores the caption in case a later page relabelled the cancel button.
            btnCancel.Content = "Cancel";
            currentPageIndex = 0;
            RenderCurrentPage();
        }
        #endregion        
    }
}
