/*
 * First page of the remove-dimension wizard. It fills a combo box from the wizard's
 * DTCubeWithDimList, shows an info message when that list is empty, and on VerifyPage stores the
 * selected cube in the wizard's CubeName. The navigation buttons follow the item count, and
 * Previous is always off on this page.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Data;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.RemoveDimension
{
    /// <summary>
    /// Interaction logic for PageCube.xaml
    /// </summary>
    public partial class PageCube : Page
    {

        #region Public Variables
        public WindowWizard thisWizard = null;
        #endregion

        #region Constructor
        public PageCube()
        {
            InitializeComponent();
        }
        #endregion

        #region Control Events
        #region Page Events
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            txtStatus.Visibility = Visibility.Hidden;
            imgStatus.Visibility = Visibility.Hidden;
            txtStatus.Text = "";
            imgStatus.Source = null;
            // The list is filled only when the combo box is empty. The wizard caches this page, so
            // coming back keeps the current selection, and only the new instance made by
            // GotoFirstPage repopulates.
            if (ddlCube.Items.Count <= 0)
            {
                PopulateCubesCombobox();
            }
            thisWizard.SetBtnPreviousNextCancel(0, ddlCube.Items.Count > 0 ? 1 : 0, 1);
            ddlCube.IsEnabled = ddlCube.Items.Count > 0;
        }
        #endregion
        #region Private Methods

        private void PopulateCubesCombobox()
        {
            int i = 0;
            ddlCube.Items.Clear();
            // DTCubeWithDimList must be set on the wizard before this page loads and needs a
            // column named Cube; a null table throws here.
            foreach (DataRow row in thisWizard.DTCubeWithDimList.Rows)
            {
                i++;
                string cubeName = row["Cube"].ToString();
                ddlCube.Items.Add(cubeName);
            }
            if (i > 0)
            {
                ddlCube.SelectedIndex = 0;
                ddlCube.IsEnabled = true;
                thisWizard.SetBtnPreviousNextCancel(0, 1, 1);
            }
            else
            {
                ddlCube.IsEnabled = false;
                imgStatus.Source = new BitmapImage(new Uri(@"../../Images/StatusInfo.png", UriKind.Relative));
                txtStatus.Text = "There are no cubes with custom dimensions that can be removed.";
                txtStatus.Visibility = Visibility.Visible;
                imgStatus.Visibility = Visibility.Visible;
                thisWizard.SetBtnPreviousNextCancel(0, 0, 1);
            }
        }
        #endregion
        #endregion

        #region Public Methods

        public bool VerifyPage()
        {
            // Null only when nothing is selected, as with an empty list, because
            // PopulateCubesCombobox otherwise selects index 0.
            if (ddlCube.SelectedValue == null)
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
        #endregion
    }
}
