/*
 * Code-behind for the onboarding screen, whose constructor only loads the markup-defined layout.
 */
using Avalonia.Controls;

namespace TorvaRo.Views;

public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        InitializeComponent();
    }
}
