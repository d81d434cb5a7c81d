/*
 * Final wizard page that removes the chosen dimension as soon as it loads. It reads CubeName and
 * DimensionName from the wizard and deletes the dimension on a BackgroundWorker, first from the
 * cube and then through Dimension. The worker then rebuilds the wizard's two cube tables from the
 * database. The completion handler shows a success or failure panel and sets the wizard buttons.
 * On success it relabels Cancel as Finish and raises onDimensionRemoved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.ComponentModel;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.RemoveDimension
{
    /// <summary>
    /// Interaction logic for PageFinish.xaml
    /// </summary>
    public partial class PageFinish : Page
    {
        public WindowWizard thisWizard = null;

        #region Constructors

        public PageFinish()
        {
            InitializeComponent();
        }

        #endregion
        #region Page Events

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            gdFailure.Visibility = Visibility.Collapsed;
            gdSuccess.Visibility = Visibility.Collapsed;

            // Every wizard button is disabled so the user cannot navigate away while the deletion
            // runs.
            thisWizard.SetBtnPreviousNextCancel(false, false, false);
            this.RemoveDimension();
        }

        #endregion

        private void RemoveDimension()
        {
            this.BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = "Removing Dimension...";

            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = false;
            bw.WorkerSupportsCancellation = false;
            bw.DoWork += new DoWorkEventHandler(RemoveDimension_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RemoveDimensionCompleted);
            // The names are packed in a fixed order: index 0 is the cube and index 1 is the
            // dimension, and RemoveDimension_DoWork unpacks them by that position.
            object[] args = new object[] { thisWizard.CubeName, thisWizard.DimensionName };
            bw.RunWorkerAsync(args);
        }

        private void RemoveDimension_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = (object[])e.Argument;
            string cubeName = args[0].ToString();
            string dimensionName = args[1].ToString();

            Cube cube = new Cube(cubeName);
            // If this call throws, the Dimension deletion and the table rebuild are skipped, and
            // the error reaches the completion handler.
            cube.DeleteUserDefinedDimension(dimensionName);

            Dimension dim = new Dimension();
            dim.DeleteUserDefinedDimension(dimensionName);

            // Both tables are refilled from the cube list on the worker thread, and each cube is
            // opened to test for custom dimensions. Example: 4 cubes, one of which still has
            // custom dimensions, gives 4 rows in DTCubeList and 1 in DTCubeWithDimList.
            thisWizard.DTCubeList.Clear();
            thisWizard.DTCubeWithDimList.Clear();
            ITAnalyticsHelper ita = new ITAnalyticsHelper();
            DataSet ds = ita.GetDatabaseCubes();
            foreach (DataRow r in ds.Tables[0].Rows)
            {
                string cubeN = r["CUBE_NAME"].ToString();
                thisWizard.DTCubeList.Rows.Add(new object[] { cubeN });

                Cube c = new Cube(cubeN);
                if (c.HasCustomDimensions()) { thisWizard.DTCubeWithDimList.Rows.Add(new object[] { cubeN }); }
            }
        }

        private void RemoveDimensionCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    gdFailure.Visibility = Visibility.Visible;
                    gdSuccess.Visibility = Visibility.Collapsed;
                    txtStatusFailure.Text = "Exception occured removing dimension. Please see the Altiris log for more details.";
                    // The exception text is added below the generic failure message only when it
                    // is non-empty.
                    if (!string.IsNullOrEmpty(e.Error.Message)) { txtStatusFailure.Text += "\n\nOriginal Error:\n\n" + e.Error.Message; }
                    thisWizard.SetBtnPreviousNextCancel(true, false, true);
                }
                else
                {
                    gdFailure.Visibility = Visibility.Collapsed;
                    gdSuccess.Visibility = Visibility.Visible;
                    // Only Cancel stays enabled, and it is relabeled Finish to close the wizard.
                    thisWizard.SetBtnPreviousNextCancel(false, false, true);
                    thisWizard.btnCancel.Content = "Finish";

                    // The option to remove another dimension is offered only while some cube still
                    // has custom dimensions, based on the table rebuilt in DoWork.
                    if (thisWizard.DTCubeWithDimList.Rows.Count > 0)
                    {
                        txtStatusSuccess.Text = "Dimension successfully removed.\n\nClick 'Finish' to close the wizard or click 'Remove Dimension' to remove another custom dimension.";
                        btnRemoveDim.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtStatusSuccess.Text = "Dimension successfully removed.\n\nThere are currently no custom dimensions left. Click 'Finish' to close the wizard.";
                        btnRemoveDim.Visibility = Visibility.Collapsed;
                    }

                    // Raised only after a successful removal, with the cube and dimension names
                    // the wizard holds.
                    if (thisWizard.onDimensionRemoved != null) { thisWizard.onDimensionRemoved(thisWizard.CubeName, thisWizard.DimensionName); }
                }
            }
            finally
            {
                this.BusyIndicator.IsBusy = false;
            }
        }

        #region Events

        /// <summary>
        /// Always valid, because this page takes no input.
        /// </summary>
        public bool VerifyPage()
        {
            return true;
        }       

        #endregion

        /// <summary>
        /// Restarts the wizard at its first page so the user can choose another cube and dimension.
        /// </summary>
        private void btnRemoveDim_Click(object sender, RoutedEventArgs e)
        {
            thisWizard.GotoFirstPage();
        }

    } //EoC
}
