/*
 * Avalonia view whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;


namespace TalriRia.Views
{
    public partial class PaymentErrorPage : UserControl
    {
        public PaymentErrorPage()
        {
            // Builds the controls declared in the paired XAML file.
            InitializeComponent();
            
        }
    }
}
