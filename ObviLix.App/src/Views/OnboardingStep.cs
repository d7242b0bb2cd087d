using System.Windows;

namespace ObviLix.App.Views;

/// <summary>
/// Steps of the 3-step onboarding wizard.
/// </summary>
internal enum OnboardingStep { Files, Formats, Destination }
