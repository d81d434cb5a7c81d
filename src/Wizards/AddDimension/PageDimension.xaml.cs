/*
 * Wizard page where the user names the new dimension. It prefills the name, sets the wizard's
 * navigation flags as the text changes, and on VerifyPage checks the trimmed text and writes it
 * back to the wizard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility.Wizards.AddDimension
{
    /// <summary>
    /// Interaction logic for PageDimension.xaml
    /// </summary>
    public partial class PageDimension : Page
    {
        #region Public Variables

        public WindowWizard thisWizard = null;
        #endregion

        #region Constructor
        public PageDimension()
        {
            InitializeComponent();
        }
        #endregion

        #region Control Events
        #region Page Events
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Falls back to the data class name only while no dimension name has been stored, so
            // returning to this page keeps an earlier entry.
            txtDimensionName.Text = string.IsNullOrEmpty(thisWizard.DimensionName) ? thisWizard.DataClassName : thisWizard.DimensionName;
            thisWizard.SetBtnPreviousNextCancel(1, 1, 1);
        }        
       
        private void txtDimensionName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the middle flag follows the text, and the check is not trimmed: "   " still
            // gives 1 here, but VerifyPage trims it to empty and rejects it.
            if (!string.IsNullOrEmpty(txtDimensionName.Text))
            {
                thisWizard.SetBtnPreviousNextCancel(1, 1, 1);
            }
            else
            {
                thisWizard.SetBtnPreviousNextCancel(1, 0, 1);
            }
        }
        #endregion
        #endregion

        #region Public Methods

        public bool VerifyPage()
        {
            string newDimensionName = this.txtDimensionName.Text.Trim();
            if (string.IsNullOrEmpty(newDimensionName))
            {
                MsgBox.AddError("Please enter a valid Dimension name.");
                return false;
            }
            else if (Regex.IsMatch(newDimensionName, @"[;?:@&=+$,\\*<>|""/]"))
            {
                MsgBox.AddError("Custom Dimension name cannot contain any of the" +
                                        " following characters: ;?:@&=+$,\\*<>|\"/");
                return false;
            }

            // The trimmed name is what the later pages and the finish step read from the wizard.
            thisWizard.DimensionName = newDimensionName;
            
            return true;
        }
        #endregion
    }
}
