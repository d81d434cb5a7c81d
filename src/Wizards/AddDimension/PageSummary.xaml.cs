/*
 * Read-only summary page that shows the wizard's cube, data class and dimension names each time it
 * loads; VerifyPage accepts unconditionally.
 */
using System.Windows;
using System.Windows.Controls;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.AddDimension
{
    /// <summary>
    /// Interaction logic for PageSummary.xaml
    /// </summary>
    public partial class PageSummary : Page
    {
        #region Public Variables
        
        public WindowWizard thisWizard = null;
        #endregion

        #region Constructor

        public PageSummary()
        {
            InitializeComponent();
        }
        #endregion

        #region Control Event Handlers
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Values are read on every Loaded event, so going back, changing a name and returning
            // shows the new value.
            txtbCubeName.Text = thisWizard.CubeName;
            txtbDataClassName.Text = thisWizard.DataClassName;
            txtbDimensionName.Text = thisWizard.DimensionName;
        }
        #endregion

        #region Public Methods
        public bool VerifyPage()
        {
            return true;
        }
        #endregion
    }
}
