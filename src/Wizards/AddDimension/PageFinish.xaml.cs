/*
 * Final page of the add-dimension wizard, which does the actual work. On load it locks the
 * buttons, then a BackgroundWorker builds the data class, its DSV and dimension, attaches the
 * dimension to the chosen cube and rebuilds the wizard's cube lists. The completion handler, back
 * on the UI thread, shows a success or failure panel, resets the buttons and, on success, calls
 * the wizard's onDimensionAdded callback. The inputs are read from the wizard before the worker
 * starts and passed to it as one object array.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Data;
using System.Text.RegularExpressions;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.AddDimension
{
    /// <summary>
    /// Interaction logic for PageFinish.xaml
    /// </summary>
    public partial class PageFinish : Page
    {
        #region Public Variables

        public WindowWizard thisWizard = null;
        #endregion
        #region Constructor
        public PageFinish()
        {
            InitializeComponent();
        }
        #endregion

        #region Control Events
        #region Page Events
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {            
            gdFailure.Visibility = Visibility.Hidden;
            gdSuccess.Visibility = Visibility.Hidden;
            // All three flags are 0 while the work runs; AddDimension_Completed sets them again.
            thisWizard.SetBtnPreviousNextCancel(0, 0, 0);
            CreateDimension();
        }
        #endregion
        #region Private Methods
        private void CreateDimension()
        {
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = "Adding Dimension...";
            BackgroundWorker wrkAddDim = new BackgroundWorker();
            wrkAddDim.WorkerReportsProgress = true;
            wrkAddDim.WorkerSupportsCancellation = false;
            wrkAddDim.DoWork += new DoWorkEventHandler(AddDimension_DoWork);
            wrkAddDim.RunWorkerCompleted += new RunWorkerCompletedEventHandler(AddDimension_Completed);
            // The worker accepts a single argument, so the values are packed as cube name, data
            // class id, dimension name and unpacked by index in AddDimension_DoWork.
            object[] parm = new object[3] {thisWizard.CubeName, 
                                        thisWizard.DataClassId, 
                                        thisWizard.DimensionName};
            wrkAddDim.RunWorkerAsync(parm);
        }

        private void AddDimension_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] arg = (object[])e.Argument;
            string cubeName = arg[0].ToString();
            string dcGuid = arg[1].ToString();
            string dimensionName = arg[2].ToString();            

            // Only letters, digits and whitespace reach the DataClass, e.g. "Disk Usage (C:)"
            // becomes "Disk Usage C"; the wizard keeps the unstripped name.
            DataClass dataclass = new DataClass(new Guid(dcGuid), 
                                                Regex.Replace(dimensionName, "[^a-z0-9\\s]", "", RegexOptions.IgnoreCase));
            DSV dataclassDSV = new DSV(dataclass);
            Dimension dataclassDim = new Dimension(dataclass);
            // Any exception in these steps ends DoWork and reaches AddDimension_Completed as
            // e.Error, so the later steps are skipped.
            dataclassDSV.BuildUserDefinedDSV();
            dataclassDSV.AlterDSV("User Defined");
            dataclassDim.BuildUserDefinedDimension();
            Cube cube = new Cube(cubeName, dataclass);
            dataclassDSV.AlterDSV(cube.DSVName);
            cube.AddUserDefinedDimension();

            // The lists are rebuilt from the database: DTCubeList gets every cube and
            // DTCubeWithDimList only those whose HasCustomDimensions is true. These tables are
            // changed on the worker thread.
            thisWizard.DTCubeList.Clear();
            thisWizard.DTCubeWithDimList.Clear();

            ITAnalyticsHelper helper = new ITAnalyticsHelper();
            DataSet ds = helper.GetDatabaseCubes();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var cn = row["CUBE_NAME"].ToString();
                thisWizard.DTCubeList.Rows.Add(new object[] { cn });
                var c = new Cube(cn);
                if (c.HasCustomDimensions() == true)
                {
                    thisWizard.DTCubeWithDimList.Rows.Add(new object[] { cn });
                }
            }
        }

        private void AddDimension_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    gdFailure.Visibility = Visibility.Visible;
                    gdSuccess.Visibility = Visibility.Hidden;
                    txtStatusFailure.Text = "Exception occured adding dimension. " +
                                                "Please see the Altiris log for more details.";
                    // The error message is appended after two blank lines, and only when it is
                    // non-empty.
                    if (!string.IsNullOrEmpty(e.Error.Message))
                    {
                        txtStatusFailure.Text += "\n\n" + "Original Error:\n\n" + e.Error.Message;
                    }

                    thisWizard.SetBtnPreviousNextCancel(1, 0, 1);
                }
                else
                {
                    gdFailure.Visibility = Visibility.Hidden;
                    gdSuccess.Visibility = Visibility.Visible;
                    txtStatusSuccess.Text = "Dimension successfully added." +
                                            "\n\nClick 'Finish' to close the wizard or" +
                                            " click 'Add Dimension' to add another custom dimension.";
                    // After success only the third flag stays 1 and the cancel button is
                    // relabelled Finish; btnAddDim becomes the way to start another dimension.
                    thisWizard.SetBtnPreviousNextCancel(0, 0, 1);
                    thisWizard.btnCancel.Content = "Finish";
                    btnAddDim.Visibility = Visibility.Visible;
                    if (thisWizard.onDimensionAdded != null)
                    {
                        // The callback gets the wizard's unstripped DimensionName, not the
                        // letters-and-digits form passed to DataClass.
                        thisWizard.onDimensionAdded(thisWizard.CubeName, thisWizard.DimensionName);
                    }
                }
            }
            finally
            {
                // Runs even if updating the panels throws, so the busy indicator is always
                // cleared.
                BusyIndicator.IsBusy = false;
            }
        }
        #endregion
        #endregion

        #region Public Methods
        public bool VerifyPage()
        {
            return true;
        }
        #endregion

        private void btnAddDim_Click(object sender, RoutedEventArgs e)
        {
            thisWizard.GotoFirstPage();
        }
    }
}
