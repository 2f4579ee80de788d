/*
 * Holds the privacy policy and terms-and-conditions texts, each as one public string constant
 * built from literal pieces. Every section is an upper-case heading ended by one newline, then its
 * paragraph ended by a blank line, and each text opens with a title line and closes with a team
 * signature. Because they are const, the compiler joins the pieces into a single literal and
 * copies it into every assembly that reads it. An edit therefore appears only in callers that are
 * rebuilt.
 */
namespace SyriLio.Platform.Evbedex.Legal
{
    /// <summary>
    /// Official, legally-binding terms and privacy documents presented during activation.
    /// </summary>
    public static class LegalContent
    {
        /// <summary>
        /// Line breaks are bare LF characters with no CR, so any view or file writer showing this
        /// text must treat a lone LF as a line break. The closing signature begins with an em dash,
        /// a non-ASCII character, so the text must be stored and displayed with a Unicode-capable
        /// encoding. A new section should keep the pattern of heading, single newline, paragraph
        /// and two newlines, or headings will run into the text around them.
        /// </summary>
        public const string PrivacyPolicy = 
            "SYRILIO PRIVACY POLICY\n\n" +
            "YOUR PRIVACY MATTERS\n" +
            "At SyriLio, we believe privacy is part of system health. Our goal is to collect the minimum information necessary to provide licensing, activation, product updates, and customer support. We do not believe in collecting data simply because we can.\n\n" +
            "PERSONAL INFORMATION WE COLLECT\n" +
            "For owner identity, licensing, activation, and support, SyriLio may collect your first name, last name, and email address.\n\n" +
            "LICENSING AND SYSTEM INFORMATION\n" +
            "Depending on the features you use, SyriLio may also process limited technical information such as your license key, product version, hardware identifier used for license activation, Windows version, computer manufacturer and model, and activation status. This information is used only to operate and support the SyriLio platform.\n\n" +
            "PAYMENT INFORMATION\n" +
            "Stripe is SyriLio's merchant service provider. Stripe collects and processes the payment information it requires separately under its own services and policies. SyriLio does not retain your complete payment-card or banking information.\n\n" +
            "INFORMATION WE DO NOT COLLECT\n" +
            "SyriLio does not intentionally collect personal documents, photos, videos, email content, passwords, browser history, banking information, or personal files stored on your computer. Your personal data belongs to you.\n\n" +
            "FUTURE COMMUNITY FEATURES\n" +
            "Future versions of SyriLio may allow owners to voluntarily contribute anonymous system information to help build our public compatibility database and Real PCs. Real Results. community. Participation will always be optional. Owners may choose whether to participate, remain anonymous, display only a nickname, or share approximate location such as City, State, or Country. No participation is required to use SyriLio.\n\n" +
            "SECURITY\n" +
            "License information and communication with SyriLio services are designed to use secure connections whenever possible. We continually improve our security practices as the platform evolves.\n\n" +
            "CHANGES\n" +
            "As SyriLio grows, this Privacy Policy may be updated to reflect new features and services.\n\n" +
            "OUR PROMISE\n" +
            "Privacy should never be confusing. We will always strive to explain what information we collect, why we collect it, and how it benefits the owner. Trust is earned one step at a time.\n\n" +
            "— The SyriLio Engineering Team";

        /// <summary>
        /// Uses the same layout and signature as PrivacyPolicy. The disclaimer section also uses
        /// typographic curly quotes rather than ASCII quote marks, so the same Unicode handling
        /// applies. A plain ASCII double quote placed inside these literals would need escaping.
        /// Being const, either text can also be used where C# demands a constant, such as an
        /// attribute argument or a switch case label.
        /// </summary>
        public const string TermsAndConditions = 
            "SYRILIO TERMS & CONDITIONS\n\n" +
            "WELCOME\n" +
            "Thank you for choosing SyriLio. Our mission is simple: Help Windows owners safely, confidently, and transparently provision their computers.\n\n" +
            "LICENSE\n" +
            "Each purchased license is intended for activation on a single computer unless otherwise specified.\n\n" +
            "AUTHORIZED USE\n" +
            "You represent that you own the computer being provisioned or have permission from its owner or organization to perform maintenance and operating system upgrades.\n\n" +
            "BACKUP RESPONSIBILITY\n" +
            "Before provisioning begins, you are responsible for creating and verifying a backup of your important personal files. A backup that has not been verified should not be considered a backup.\n\n" +
            "PROVISIONING\n" +
            "During provisioning, SyriLio may restart your computer multiple times, install Windows updates, install driver updates, and modify Windows configuration as required to complete provisioning. These actions are expected and are part of the normal provisioning process.\n\n" +
            "POWER\n" +
            "Portable computers should remain connected to reliable AC power throughout provisioning. Interrupting power during installation may result in an incomplete Windows installation.\n\n" +
            "INTERNET CONNECTION\n" +
            "Some features, including license validation, Windows Updates, and driver downloads, require an Internet connection.\n\n" +
            "SOFTWARE INTEGRITY\n" +
            "Attempting to modify, tamper with, reverse engineer, or bypass SyriLio licensing or integrity protections may prevent the software from operating correctly.\n\n" +
            "DISCLAIMER\n" +
            "SyriLio is provided “as is” except where warranties are required by applicable law. While every effort has been made to provide a reliable provisioning experience, no software can guarantee successful installation on every possible hardware and software configuration.\n\n" +
            "LIMITATION OF LIABILITY\n" +
            "To the maximum extent permitted by law, SyriLio shall not be liable for indirect, incidental, or consequential damages arising from the use or inability to use the software. Nothing in these Terms limits rights that cannot legally be excluded under applicable law.\n\n" +
            "ACCEPTANCE\n" +
            "By continuing with provisioning, you acknowledge that you have read these Terms, understand the provisioning process, have created and verified a backup of important personal information, and authorize SyriLio to perform the provisioning operations necessary to complete the installation.\n\n" +
            "OUR COMMITMENT\n" +
            "Every feature in SyriLio exists for one purpose: To leave every computer in a better state than when the provisioning process began. We take that responsibility seriously. Thank you for placing your trust in SyriLio.\n\n" +
            "— The SyriLio Engineering Team";
    }
}
