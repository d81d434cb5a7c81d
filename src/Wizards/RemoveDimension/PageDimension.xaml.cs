/*
 * Wizard page that lists the custom dimensions of the cube chosen in the wizard and lets the user
 * pick one to remove. On load, the page reuses its cached list if that list belongs to the same
 * cube and is not empty. Otherwise it fetches the dimensions on a BackgroundWorker, fills the
 * dropdown in the completion handler, and sets the wizard buttons to match the result. VerifyPage
 * passes the chosen name to the wizard for the finish page.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Data;
using System.ComponentModel;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.RemoveDimension
{
    /// <summary>
    /// Interaction logic for PageDimension.xaml
    /// </summary>
    public partial class PageDimension : Page
    {
        /// <summary>
        /// Must be assigned before the page loads, because Page_Loaded and the worker handlers
        /// dereference it without a null check.
        /// </summary>
        public WindowWizard thisWizard = null;
        /// <summary>
        /// Written on the worker thread and read on the UI thread in the completion handler. It
        /// also acts as the cache checked by Page_Loaded.
        /// </summary>
        private DataTable _dtDimList = new DataTable();
        /// <summary>
        /// Name of the cube whose dimensions are held in _dtDimList. It is set only after a load
        /// succeeds.
        /// </summary>
        private string _DimensionAssociatedCube = string.Empty;

        #region Constructors

        public PageDimension()
        {
            InitializeComponent();
        }

        #endregion
        #region Page Events

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            txtStatus.Visibility = Visibility.Collapsed;
            imgStatus.Visibility = Visibility.Collapsed;
            txtStatus.Text = "";
            imgStatus.Source = null;

            // Example: after the user goes back and returns with the same cube and 3 cached rows,
            // the dropdown is kept and Next is enabled. If the cube changed, or the cached list
            // has no rows, the dimensions are fetched again.
            if (!string.IsNullOrEmpty(_DimensionAssociatedCube) && _DimensionAssociatedCube == thisWizard.CubeName && _dtDimList.Rows.Count > 0)
            {
                thisWizard.SetBtnPreviousNextCancel(true, true, true);
                ddlDimension.IsEnabled = true;
            }
            else
            {
                // Previous and Next stay disabled until the load completes, so only Cancel is
                // usable meanwhile.
                thisWizard.SetBtnPreviousNextCancel(false, false, true);
                ddlDimension.IsEnabled = false;
                this.LoadDimensions();
            }
        }

        #endregion

        #region Load Dims

        private void LoadDimensions()
        {
            this.BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = "Loading dimensions...";

            //reset dimension dropdown
            if (ddlDimension.HasItems) { ddlDimension.Items.Clear(); }
            // Clear removes the rows but keeps the column, so DoWork adds the column only on the
            // first load.
            _dtDimList.Clear();

            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = false;
            bw.WorkerSupportsCancellation = false;
            bw.DoWork += new DoWorkEventHandler(GetDimensions_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(GetDimensions_Completed);
            bw.RunWorkerAsync(thisWizard.CubeName);
        }

        /// <summary>
        /// Runs off the UI thread. Any exception thrown here reaches GetDimensions_Completed as
        /// e.Error. Only the first column of each CustomDimensions row is copied.
        /// </summary>
        private void GetDimensions_DoWork(object sender, DoWorkEventArgs e)
        {
            string cubeName = e.Argument.ToString();
            Cube cube = new Cube(cubeName);

            if (_dtDimList.Columns.Count == 0) { _dtDimList.Columns.Add("CustomDim"); }
            foreach (DataRow r in cube.CustomDimensions.Rows)
            {
                _dtDimList.Rows.Add(r[0].ToString());
            }
        }
        /// <summary>
        /// On error, Previous and Cancel are enabled but Next is not. _DimensionAssociatedCube is
        /// left unchanged, so the next visit retries the load.
        /// </summary>
        private void GetDimensions_Completed(object sender, RunWorkerCompletedEventArgs e)
        {                        
            try
            {              
                if (e.Error != null)
                {
                    MsgBox.AddError(e.Error.Message);
                    thisWizard.SetBtnPreviousNextCancel(true, false, true);
                }
                else
                {
                    ComboBoxItem item;
                    foreach (DataRow r in _dtDimList.Rows)
                    {
                        item = new ComboBoxItem();
                        item.Content = r[0].ToString();
                        ddlDimension.Items.Add(item);
                        
                    }

                    // Recorded even when no rows came back. Because Page_Loaded also requires at
                    // least one row, an empty cube is still reloaded on every visit.
                    _DimensionAssociatedCube = thisWizard.CubeName;

                    if (ddlDimension.HasItems)
                    {
                        ddlDimension.SelectedIndex = 0;
                        ddlDimension.IsEnabled = true;
                        thisWizard.SetBtnPreviousNextCancel(true, true, true);
                    }
                    else
                    {
                        ddlDimension.IsEnabled = false;                        
                        // A relative pack URI, resolved against this page's own location.
                        imgStatus.Source = new BitmapImage(new Uri(@"../../Images/StatusInfo.png", UriKind.Relative));
                        txtStatus.Text = string.Format("There are no custom dimensions for {0} cube.", thisWizard.CubeName);

                        txtStatus.Visibility = Visibility.Visible;
                        imgStatus.Visibility = Visibility.Visible;
                        thisWizard.SetBtnPreviousNextCancel(true, false, true);
                    }
                }
            }
            finally
            {
                // Runs even if filling the dropdown throws, so the busy overlay never stays stuck.
                this.BusyIndicator.IsBusy = false;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Returns false and shows an error when the selected item's text is empty. Otherwise it
        /// stores the text in thisWizard.DimensionName, which PageFinish reads.
        /// </summary>
        public bool VerifyPage()
        {
            ComboBoxItem item = (ComboBoxItem)ddlDimension.SelectedItem;
            string dimensionName = item.Content.ToString();

            if (string.IsNullOrEmpty(dimensionName))
            {
                MsgBox.AddError("Please select a custom Dimension from the list.");
                return false;
            }

            thisWizard.DimensionName = dimensionName;

            return true;
        }
        #endregion

    } //EoC
}
