/*
 * Hosts the main window, which checks requirements and loads the cube list on a background worker
 * when the window loads. It fills two tables: every cube, and the cubes that have custom
 * dimensions. It passes those same table instances to the add and remove dimension wizards. After
 * loading, or whenever a wizard reports a change, UpdateStatus sets the buttons and the status
 * message from the row counts those tables hold at that moment.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Data;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created by Init_DoWork on the worker thread. It stays null until then, and UpdateStatus
        /// reads its server and database names when no cubes were found.
        /// </summary>
        private ITAnalyticsHelper _ITAHelper = null;
        /// <summary>
        /// Created once and reused for the window's lifetime: Init_DoWork clears and refills it,
        /// and both wizards receive this same instance, not a copy.
        /// </summary>
        private DataTable _dtCubeList = new DataTable();
        /// <summary>
        /// Holds the subset of cube names whose Cube reports custom dimensions; UpdateStatus
        /// enables Remove only when it has rows.
        /// </summary>
        private DataTable _dtCubeWithDimList = new DataTable();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Init("Initializing...");
        }

        private void btnAddDim_Click(object sender, RoutedEventArgs e)
        {
            this.SelectButton(btnAddDim);

            // The wizard gets references to the shared tables and subscribes the callback before
            // ShowDialog, which blocks until the wizard closes.
            Wizards.AddDimension.WindowWizard wizard = new Wizards.AddDimension.WindowWizard();
            wizard.DTCubeList = _dtCubeList;
            wizard.DTCubeWithDimList = _dtCubeWithDimList;
            wizard.onDimensionAdded += new Action<string, string>(onDimensionAdded);
            wizard.ShowDialog();
        }

        private void btnRemoveDim_Click(object sender, RoutedEventArgs e)
        {
            this.SelectButton(btnRemoveDim);

            Wizards.RemoveDimension.WindowWizard wizard = new Wizards.RemoveDimension.WindowWizard();
            wizard.DTCubeList = _dtCubeList;
            wizard.DTCubeWithDimList = _dtCubeWithDimList;
            wizard.onDimensionRemoved += new Action<string, string>(onDimensionRemoved);
            wizard.ShowDialog();
        }

        // Callback when a dimension removed
        private void onDimensionRemoved(string cubeName, string dimensionName)
        {
            this.UpdateStatus();
        }

        private void onDimensionAdded(string cubeName, string dimensionName)
        {
            this.UpdateStatus();
        }

        /// <summary>
        /// Resets both buttons to gray and normal weight first, so only the button just clicked
        /// stays highlighted and bold.
        /// </summary>
        private void SelectButton(Button selectedButton)
        {
            btnAddDim.Background = new SolidColorBrush(Colors.LightGray);
            btnRemoveDim.Background = new SolidColorBrush(Colors.LightGray);
            btnAddDim.FontWeight = FontWeights.Normal;
            btnRemoveDim.FontWeight = FontWeights.Normal;
            selectedButton.Background = new SolidColorBrush(Colors.PaleGoldenrod);
            selectedButton.FontWeight = FontWeights.Bold;
        }

        /// <summary>
        /// Hides the previous status and shows the busy indicator. It then runs Init_DoWork off the
        /// UI thread; Init_Completed runs when the work finishes and clears the busy state.
        /// </summary>
        private void Init(string busyMessage)
        {
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = busyMessage;
            txtStatus.Text = "";
            imgStatus.Source = null;
            txtStatus.Visibility = System.Windows.Visibility.Hidden;
            imgStatus.Visibility = System.Windows.Visibility.Hidden;

            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = false;
            worker.DoWork += new System.ComponentModel.DoWorkEventHandler(Init_DoWork);
            worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(Init_Completed);
            worker.RunWorkerAsync();

        }

        /// <summary>
        /// Runs on the worker thread. Any exception thrown here, including one from
        /// RequirementsMet, is caught by BackgroundWorker and arrives in Init_Completed as e.Error.
        /// </summary>
        private void Init_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ITAnalyticsHelper.RequirementsMet();
            _ITAHelper = new ITAnalyticsHelper();
            DataSet dsCubeList = _ITAHelper.GetDatabaseCubes();
            // Clear removes rows but keeps columns, so the Contains checks below stop a second run
            // from adding a duplicate "Cube" column, which DataColumnCollection.Add would reject.
            _dtCubeList.Clear();
            _dtCubeWithDimList.Clear();

            // Only add these columns if there are cubes in the list
            if (dsCubeList.Tables[0].Rows.Count > 0)
            {
                if (!_dtCubeList.Columns.Contains("Cube")) _dtCubeList.Columns.Add("Cube");
                if (!_dtCubeWithDimList.Columns.Contains("Cube")) _dtCubeWithDimList.Columns.Add("Cube");
            }

            string cubeName;
            Cube cube;

            // Builds a Cube for each cube to ask about custom dimensions, so this work grows with
            // the number of cubes. For example, 3 cubes with 1 customised gives tables of 3 and 1
            // rows.
            foreach (DataRow drCube in dsCubeList.Tables[0].Rows)
            {
                cubeName = drCube["CUBE_NAME"].ToString();
                _dtCubeList.Rows.Add(cubeName);

                cube = new Cube(cubeName);

                if (cube.HasCustomDimensions())
                {
                    _dtCubeWithDimList.Rows.Add(cubeName);
                }
            }
        }

        /// <summary>
        /// Runs after the worker finishes; the finally block clears the busy indicator even if
        /// updating the controls throws.
        /// </summary>
        private void Init_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                // On failure, both buttons are disabled and the error message is shown, so no
                // wizard can open over tables that may be partly filled.
                if (e.Error != null)
                {
                    //show error
                    this.btnAddDim.IsEnabled = false;
                    this.btnRemoveDim.IsEnabled = false;
                    this.txtStatus.Text = "Initialization Error:\n\n" + e.Error.Message;
                    imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("../../Images/StatusError.png", UriKind.Relative));
                    txtStatus.Visibility = System.Windows.Visibility.Visible;
                    imgStatus.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.UpdateStatus();
                }
            }
            finally
            {
                BusyIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Decides the UI from the row counts. No cubes disables both buttons and names the server
        /// and database. Cubes without custom dimensions enable only Add, with an info note. Cubes
        /// with custom dimensions enable both buttons and leave the status hidden. For example, 4
        /// cubes with 0 customised enables Add and disables Remove.
        /// </summary>
        private void UpdateStatus()
        {
            this.txtStatus.Text = "";
            imgStatus.Source = null;
            txtStatus.Visibility = System.Windows.Visibility.Hidden;
            imgStatus.Visibility = System.Windows.Visibility.Hidden;

            if (_dtCubeList.Rows.Count > 0)
            {
                this.btnAddDim.IsEnabled = true;

                if (_dtCubeWithDimList.Rows.Count > 0)
                {
                    this.btnRemoveDim.IsEnabled = true;
                }
                else
                {
                    this.txtStatus.Text = string.Format("There are currently no custom dimensions.");
                    imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("../../Images/StatusInfo.png", UriKind.Relative));
                    txtStatus.Visibility = System.Windows.Visibility.Visible;
                    imgStatus.Visibility = System.Windows.Visibility.Visible;
                    this.btnRemoveDim.IsEnabled = false;
                }
            }
            else
            {
                // _ITAHelper is set here because this branch is reached only after Init_DoWork has
                // completed without error.
                this.txtStatus.Text = string.Format("There are currently no cubes installed on {0} [{1}]. Please navigate to the Available Cubes page via the Symantec Management Plaftorm to install cubes.", _ITAHelper.ASServer, _ITAHelper.ASDatabase);
                imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("../../Images/StatusInfo.png", UriKind.Relative));
                txtStatus.Visibility = System.Windows.Visibility.Visible;
                imgStatus.Visibility = System.Windows.Visibility.Visible;
                this.btnAddDim.IsEnabled = false;
                this.btnRemoveDim.IsEnabled = false;
            }
        }
        
    }
}
