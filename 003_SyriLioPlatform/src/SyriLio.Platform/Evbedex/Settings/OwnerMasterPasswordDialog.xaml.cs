/*
 * Drives one modal password window in three modes: create, unlock or change the owner master
 * password. The constructor rewrites the texts, hides the panel the mode does not use and focuses
 * the first box to fill. Submit_Click checks the entries for the stored mode and sets DialogResult
 * to true only when they pass. The caller then reads CurrentPassword and NewPassword. The dialog
 * checks only input shape and matching; it does not compare the password with any stored value.
 */
using SyriLio.Platform.Evbedex.OwnerSecurity;
using System;
using System.Windows;

namespace SyriLio.Platform.Evbedex.Settings;

public partial class OwnerMasterPasswordDialog : Window
{
    /// <summary>
    /// Fixed at construction; Submit_Click branches on it to pick which checks apply.
    /// </summary>
    private readonly OwnerMasterPasswordDialogMode _mode;

    public OwnerMasterPasswordDialog(OwnerMasterPasswordDialogMode mode)
    {
        _mode = mode;
        // Must run before the switch, because the named XAML controls are not created until it
        // does.
        InitializeComponent();

        switch (mode)
        {
            case OwnerMasterPasswordDialogMode.Create:
                HeadingText.Text = "Set Owner Master Password";
                IntroText.Text = "This password stays on this PC and becomes the unlock credential for protected Owner features.";
                CurrentPasswordPanel.Visibility = Visibility.Collapsed;
                SubmitButton.Content = "SET PASSWORD";
                NewPasswordBox.Focus();
                break;
            case OwnerMasterPasswordDialogMode.Unlock:
                HeadingText.Text = "Unlock Owner Security";
                IntroText.Text = "Enter your local Master Password to unlock protected Owner features for this SyriLio process.";
                NewPasswordPanel.Visibility = Visibility.Collapsed;
                SubmitButton.Content = "UNLOCK";
                CurrentPasswordBox.Focus();
                break;
            // Change hides no panel, so the current, new and confirm boxes all stay visible.
            case OwnerMasterPasswordDialogMode.Change:
                HeadingText.Text = "Change Owner Master Password";
                IntroText.Text = "Confirm the current password, then choose a new local Master Password.";
                SubmitButton.Content = "CHANGE PASSWORD";
                CurrentPasswordBox.Focus();
                break;
        }
    }

    public string CurrentPassword => CurrentPasswordBox.Password;

    public string NewPassword => NewPasswordBox.Password;

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = string.Empty;

        // Unlock needs only a non-empty current password; it skips the policy and match checks.
        if (_mode == OwnerMasterPasswordDialogMode.Unlock)
        {
            if (string.IsNullOrEmpty(CurrentPasswordBox.Password))
            {
                ValidationText.Text = "Enter your Master Password.";
                return;
            }

            DialogResult = true;
            return;
        }

        // A null result means the policy passed; any text is shown as the error.
        string? policyError = OwnerSecurityService.ValidatePasswordPolicy(NewPasswordBox.Password);
        if (policyError is not null)
        {
            ValidationText.Text = policyError;
            return;
        }

        // Ordinal comparison needs an exact character-for-character match, with no case or culture
        // folding.
        if (!string.Equals(NewPasswordBox.Password, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            ValidationText.Text = "The new Master Password entries do not match.";
            return;
        }

        // This check runs last, so in Change mode an empty current box is reported only after the
        // new entries pass the policy and match.
        if (_mode == OwnerMasterPasswordDialogMode.Change && string.IsNullOrEmpty(CurrentPasswordBox.Password))
        {
            ValidationText.Text = "Enter your current Master Password.";
            return;
        }

        // Setting DialogResult on a window shown with ShowDialog closes it and returns true to the
        // caller.
        DialogResult = true;
    }
}
