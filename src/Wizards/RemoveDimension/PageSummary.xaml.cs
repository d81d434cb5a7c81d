using System.Windows;
using System.Windows.Controls;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.RemoveDimension
{
    /// <summary>
    /// Interaction logic for PageSummary.xaml
    /// </summary>
    public partial class PageSummary : Page
    {
        /// <summary>
        /// Must be assigned before the page loads, because Page_Loaded reads it without a null
        /// check.
        /// </summary>
        public WindowWizard thisWizard = null;

        /// <summary>
        /// Generic constructor to initialize this type in xaml.
        /// </summary>
        public PageSummary()
        {
            InitializeComponent();
        }





        /// <summary>
        /// Shows the cube and dimension the wizard is about to change.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtbCubeName.Text = this.thisWizard.CubeName;
            this.txtbDimensionName.Text = this.thisWizard.DimensionName;            
        }

        public bool VerifyPage()
        {
            // right now no other stuff we need to verify before finishing this wizard, but leaving
            // the hook in since we always have the option of throwing up a validation message.
            return true;
        }
    }
}
