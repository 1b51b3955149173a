/*
 * Code-behind for a user control whose layout comes from its paired Avalonia markup file.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TalriRia.Services;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class TesterJournalPage : UserControl
{
  public TesterJournalPage()
  {
    // Loads the markup into this control; named child elements from the markup exist only after
    // this call returns.
    InitializeComponent();
  }
}
