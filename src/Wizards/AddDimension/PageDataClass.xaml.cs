/*
 * Runs the second wizard page, which loads the data classes available for the wizard's chosen cube
 * on a background worker. The result is cached together with the cube name it belongs to.
 * Page_Loaded reloads only when there is no cache, the cube has changed, or the cached list was
 * empty. Each combo item shows column 0 and carries column 1 in its Tag. VerifyPage stores both
 * values in the wizard.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.AddDimension
{
    /// <summary>
    /// Interaction logic for PageDataClass.xaml
    /// </summary>
    public partial class PageDataClass : Page
    {
        public WindowWizard thisWizard = null;

        /// <summary>
        /// Names the cube the cached table was loaded for; it stays empty until a load completes
        /// without error.
        /// </summary>
        private string _DataClassesAssociatedCube = string.Empty;
        /// <summary>
        /// Null before the first load. Page_Loaded's first test short-circuits on the empty cube
        /// name, so Rows is read only after a completed load.
        /// </summary>
        private DataTable _dtDataClasses = null;

        public PageDataClass()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //==============================
            // reset the status controls
            //==============================
            txtStatus.Visibility = System.Windows.Visibility.Hidden;
            imgStatus.Visibility = System.Windows.Visibility.Hidden;
            txtStatus.Text = "";
            imgStatus.Source = null;

            // For example, a list loaded for cube A is reused when the user returns with A. If the
            // user goes back and picks B, B differs from A, so the list reloads.
            if (string.IsNullOrEmpty(_DataClassesAssociatedCube) || (_DataClassesAssociatedCube != thisWizard.CubeName) || _dtDataClasses.Rows.Count == 0)
            {
                // Navigation stays locked until GetDataClasses_Completed sets the buttons from the
                // load's outcome.
                this.thisWizard.SetBtnPreviousNextCancel(0, 0, 1); // disable the previous and next buttons while loading data
                ddlDataClass.IsEnabled = false;
                this.LoadDataClass();
            }
            else
            {
                this.thisWizard.SetBtnPreviousNextCancel(1, 1, 1); // enable the previous button 
                ddlDataClass.IsEnabled = true;
            }
        }

        private void LoadDataClass()
        {
            BusyIndicator.IsBusy = true;
            this.BusyIndicator.BusyContent = "Loading Data Classes...";

            // Clears old items so a reload for another cube does not append to the previous list.
            if (ddlDataClass.HasItems)
            {
                ddlDataClass.Items.Clear();
            }

            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = false;
            worker.DoWork += new System.ComponentModel.DoWorkEventHandler(GetDataClasses_DoWork);
            worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(GetDataClasses_Completed);
            // The cube name is passed as the worker argument, so the worker thread reads it from
            // e.Argument rather than from the wizard.
            worker.RunWorkerAsync(thisWizard.CubeName);
        }

        /// <summary>
        /// Runs on the worker thread; an exception from Cube surfaces as e.Error in
        /// GetDataClasses_Completed.
        /// </summary>
        private void GetDataClasses_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string cubeName = e.Argument.ToString();
            Cube cube = new Cube(cubeName);
            _dtDataClasses = cube.AvailableDataClasses;
        }

        private void GetDataClasses_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    // On error, Next stays off but Previous is allowed. The cube name is not
                    // recorded, so the next visit retries the load.
                    MsgBox.AddError(e.Error.Message);
                    this.thisWizard.SetBtnPreviousNextCancel(1, 0, 1); // enable the previous button 
                }
                else
                {
                    System.Windows.Controls.ComboBoxItem cbItem;
                    // Column 0 becomes the visible name and column 1 the id kept in Tag, which
                    // VerifyPage reads back.
                    foreach (DataRow dr in _dtDataClasses.Rows)
                    {
                        cbItem = new System.Windows.Controls.ComboBoxItem();
                        cbItem.Content = dr[0];
                        cbItem.Tag = dr[1];
                        ddlDataClass.Items.Add(cbItem);
                    }

                    // Recorded even for an empty list; Page_Loaded's row-count test still forces a
                    // reload on the next visit.
                    _DataClassesAssociatedCube = thisWizard.CubeName;

                    if (_dtDataClasses.Rows.Count > 0)
                    {
                        ddlDataClass.SelectedIndex = 0;
                        ddlDataClass.IsEnabled = true;
                        this.thisWizard.SetBtnPreviousNextCancel(1, 1, 1); // enable the previous button 
                    }
                    else
                    {
                        imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("../../Images/StatusInfo.png", UriKind.Relative));
                        this.txtStatus.Text = "There are no valid dataclasses that can be added to the selected cube. Click Previous to select another cube from the list.";
                        this.txtStatus.Visibility = System.Windows.Visibility.Visible;
                        imgStatus.Visibility = System.Windows.Visibility.Visible;

                        ddlDataClass.IsEnabled = false;
                        this.thisWizard.SetBtnPreviousNextCancel(1, 0, 1); // enable the previous button 
                    }
                }
            }

            finally
            {
                BusyIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Next is enabled only when the list has rows, and a load selects the first item, so this
        /// relies on SelectedItem being a ComboBoxItem.
        /// </summary>
        public bool VerifyPage()
        {
            System.Windows.Controls.ComboBoxItem cbItem = (System.Windows.Controls.ComboBoxItem)ddlDataClass.SelectedItem;
            string dataClassId = cbItem.Tag.ToString();
            string dataClassName = cbItem.Content.ToString();

            if (string.IsNullOrEmpty(dataClassId) || string.IsNullOrEmpty(dataClassName))
            {
                MsgBox.AddError("Please select a valid Data Class from the list");
                return false;
            }
            else
            {
                thisWizard.DataClassName = dataClassName;
                // Changing the class clears the dimension name chosen for the previous class. For
                // example, moving from id 5 to id 7 clears it, while keeping id 5 preserves it.
                if (thisWizard.DataClassId != dataClassId)
                {
                    thisWizard.DimensionName = string.Empty;
                }
                thisWizard.DataClassId = dataClassId;
                return true;
            }
        }

    }
}
