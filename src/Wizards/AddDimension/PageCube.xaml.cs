/*
 * Runs the wizard's first page, which fills a combo box with names from the wizard's DTCubeList.
 * Its Loaded handler sets the wizard's navigation buttons by whether any cubes exist, and
 * VerifyPage copies the chosen name into the wizard's CubeName. thisWizard must be assigned before
 * the page loads.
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
    /// Interaction logic for PageCube.xaml
    /// </summary>
    public partial class PageCube : Page
    {
        /// <summary>
        /// Set by WindowWizard right after construction; Page_Loaded, PopulateCubesComboBox and
        /// VerifyPage all dereference it.
        /// </summary>
        public WindowWizard thisWizard = null;

        public PageCube()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            txtStatus.Visibility = System.Windows.Visibility.Hidden;
            imgStatus.Visibility = System.Windows.Visibility.Hidden;
            txtStatus.Text = "";
            imgStatus.Source = null;

            // Fills the combo only on the first load; the wizard reuses this page instance, so
            // returning via Previous keeps the earlier selection.
            if (ddlCube.Items.Count <= 0)
            {
                this.PopulateCubesComboBox();
            }

            // Enable the NEXT when there are cubes to choose from
            this.thisWizard.SetBtnPreviousNextCancel(0, ddlCube.Items.Count > 0 ? 1 : 0, 1);
            ddlCube.IsEnabled = ddlCube.Items.Count > 0;
        }

        private void PopulateCubesComboBox()
        {
            int rowCount = 0;
            ddlCube.Items.Clear();
            string cube;

            // Reads the "Cube" column, which MainWindow adds only when cubes exist; an empty table
            // simply runs no iterations.
            foreach (DataRow row in thisWizard.DTCubeList.Rows)
            {
                rowCount++;
                cube = row["Cube"].ToString();
                ddlCube.Items.Add(cube);
            }

            // With rows, the first cube is preselected so Next can be pressed straight away.
            if (rowCount > 0)
            {
                ddlCube.SelectedIndex = 0;
                ddlCube.IsEnabled = true;
                this.thisWizard.SetBtnPreviousNextCancel(0, 1, 1); // enable the next and cancel buttons 
            }
            else
            {
                ddlCube.IsEnabled = false;
                imgStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("../../Images/StatusInfo.png", UriKind.Relative));
                this.txtStatus.Text = "There are currently no cubes installed. Please navigate to the Available Cubes page via the Symantec Management Plaftorm to install cubes.";
                this.txtStatus.Visibility = System.Windows.Visibility.Visible;
                imgStatus.Visibility = System.Windows.Visibility.Visible;
                this.thisWizard.SetBtnPreviousNextCancel(0, 0, 1); // enable the cancel button 
            }
        }

        public bool VerifyPage()
        {
            // Items are plain strings, so SelectedValue is the cube name itself, or null when
            // nothing is selected.
            if (ddlCube.SelectedValue == null || string.IsNullOrEmpty(ddlCube.SelectedValue.ToString()))
            {
                MsgBox.AddError("Please select a Cube from the list");
                return false;
            }
            else
            {
                thisWizard.CubeName = ddlCube.SelectedValue.ToString();
                return true;
            }
        }

    }
}
