/*
 * Shows fixed terms text in a scroll viewer and allows acceptance only once the reader has reached
 * the bottom, or when the text needs no scrolling. EvaluateScrollPosition recomputes CanAccept on
 * load and on every scroll change, and raises AcceptanceAvailabilityChanged only when the value
 * flips. The host then calls RecordAcceptance, which succeeds only while CanAccept is true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyriLio.Platform.Views.Provisioning;

public partial class TermsStageView : UserControl
{
    public event EventHandler? AcceptanceAvailabilityChanged;

    public bool CanAccept { get; private set; }
    /// <summary>
    /// Once true it stays true within this class, even if the reader scrolls back up and CanAccept
    /// turns false.
    /// </summary>
    public bool IsAccepted { get; private set; }

    public TermsStageView()
    {
        InitializeComponent();
        TermsText.Text = TermsContent;
        // Checked on Loaded rather than here, because before layout ScrollableHeight is 0 and
        // would count as already scrolled to the bottom.
        Loaded += (_, _) => EvaluateScrollPosition();
    }

    public void RecordAcceptance()
    {
        // Ignored until the bottom has been reached, so calling it early leaves IsAccepted false.
        if (!CanAccept) return;
        IsAccepted = true;
        ScrollInstructionText.Text = "TERMS ACCEPTED ✓";
    }

    /// <summary>
    /// ScrollChanged also fires when the extent or viewport changes, so resizing the view can
    /// toggle acceptance too.
    /// </summary>
    private void TermsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e) => EvaluateScrollPosition();

    private void EvaluateScrollPosition()
    {
        // The 2-pixel tolerance absorbs fractional offsets: with a ScrollableHeight of 800, an
        // offset of 798.5 already counts as the bottom.
        bool canAccept = TermsScrollViewer.ScrollableHeight <= 0 ||
                         TermsScrollViewer.VerticalOffset >= TermsScrollViewer.ScrollableHeight - 2.0;
        // Returning when nothing changed means the event fires only on transitions; since
        // CanAccept starts false, a first result of false updates nothing.
        if (CanAccept == canAccept) return;
        CanAccept = canAccept;
        ScrollInstructionText.Text = canAccept
            ? "TERMS REVIEWED • ACCEPTANCE AVAILABLE"
            : "Scroll to the bottom to enable Accept & Continue.";
        ScrollInstructionText.Foreground = canAccept
            ? new SolidColorBrush(Color.FromRgb(0x47, 0xD6, 0x88))
            : new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0x20));
        AcceptanceAvailabilityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raw string literal, displayed as written with its line breaks kept.
    /// </summary>
    private const string TermsContent =
"""
SYRILIO TERMS & CONDITIONS

WELCOME
Thank you for choosing SyriLio. Our mission is simple: Help Windows owners safely, confidently, and transparently provision their computers.

LICENSE
Each purchased license is intended for activation on a single computer unless otherwise specified.

AUTHORIZED USE
You represent that you own the computer being provisioned or have permission from its owner or organization to perform maintenance and operating system upgrades.

BACKUP RESPONSIBILITY
Before provisioning begins, you are responsible for creating and verifying a backup of your important personal files. A backup that has not been verified should not be considered a backup.

PROVISIONING
During provisioning, SyriLio may restart your computer multiple times, install Windows updates, install driver updates, and modify Windows configuration as required to complete provisioning. These actions are expected and are part of the normal provisioning process.

POWER
Portable computers should remain connected to reliable AC power throughout provisioning. Interrupting power during installation may result in an incomplete Windows installation.

INTERNET CONNECTION
Some features, including license validation, Windows Updates, and driver downloads, require an Internet connection.

SOFTWARE INTEGRITY
Attempting to modify, tamper with, reverse engineer, or bypass SyriLio licensing or integrity protections may prevent the software from operating correctly.

DISCLAIMER
SyriLio is provided “as is” except where warranties are required by applicable law. While every effort has been made to provide a reliable provisioning experience, no software can guarantee successful installation on every possible hardware and software configuration.

LIMITATION OF LIABILITY
To the maximum extent permitted by law, SyriLio shall not be liable for indirect, incidental, or consequential damages arising from the use or inability to use the software. Nothing in these Terms limits rights that cannot legally be excluded under applicable law.

ACCEPTANCE
By continuing with provisioning, you acknowledge that you have read these Terms, understand the provisioning process, have created and verified a backup of important personal information, and authorize SyriLio to perform the provisioning operations necessary to complete the installation.

OUR COMMITMENT
Every feature in SyriLio exists for one purpose: To leave every computer in a better state than when the provisioning process began. We take that responsibility seriously. Thank you for placing your trust in SyriLio.

— The SyriLio Engineering Team
""";
}
