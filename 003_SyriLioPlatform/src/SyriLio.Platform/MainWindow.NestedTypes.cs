/*
 * Declares types nested inside MainWindow. Two exception types let provisioning code unwind while
 * carrying a resume decision or a parked successor step. A record snapshots one drive. Sequential
 * native structs mirror the Win32 POINT, RECT, MINMAXINFO and MONITORINFO layouts for interop. Two
 * enums number the mission display stages and the provisioning stages.
 */
using Microsoft.Win32;
using SyriLio.Platform.Engines.PostProvision;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Evbedex;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.Settings;
using System;
using System.Buffers.Binary;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using WpfClipboard = System.Windows.Clipboard;
using WpfButton = System.Windows.Controls.Button;
using WpfForms = System.Windows.Forms;
using WpfFormsControl = System.Windows.Forms.Control;
using WpfFormsListBox = System.Windows.Forms.ListBox;
using WpfFormsScreen = System.Windows.Forms.Screen;
using WpfFormsTextBox = System.Windows.Forms.TextBox;
using WpfFormsTextDataFormat = System.Windows.Forms.TextDataFormat;
using Color = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;
using FormsKeys = System.Windows.Forms.Keys;
using FormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;
using FormsKeyPressEventArgs = System.Windows.Forms.KeyPressEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace SyriLio.Platform
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static readonly, so every MainWindow instance shares the same three-second span.
        /// </summary>
        private static readonly TimeSpan EngineeringDiagnosticsTapWindow = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Throwing this unwinds the call stack while carrying ResumeDecision; its Message is the
        /// decision's Reason.
        /// </summary>
        private sealed class ProvisioningSafePauseYieldException : Exception
        {
            public ProvisioningExactResumeDecision ResumeDecision { get; }

            public ProvisioningSafePauseYieldException(
                ProvisioningExactResumeDecision resumeDecision)
                : base(resumeDecision.Reason)
            {
                ResumeDecision = resumeDecision;
            }
        }

        private sealed class ProvisioningRestartGovernorYieldException : Exception
        {
            public string ContinuationStepId { get; }

            public string Evidence { get; }

            /// <summary>
            /// For step "S1" with evidence "E", Message becomes "Pre-Setup Restart Governor parked
            /// exact successor S1. E"; string.Concat turns a null argument into empty text.
            /// </summary>
            public ProvisioningRestartGovernorYieldException(
                string continuationStepId,
                string evidence)
                : base(string.Concat(
                    "Pre-Setup Restart Governor parked exact successor ",
                    continuationStepId,
                    ". ",
                    evidence))
            {
                ContinuationStepId = continuationStepId;
                Evidence = evidence;
            }
        }

        /// <summary>
        /// Value equality as a record; TotalBytes and FreeBytes are nullable, so a snapshot can
        /// have no size figures.
        /// </summary>
        private sealed record DriveState(
            string Root,
            string Label,
            DriveType Type,
            bool IsReady,
            string Format,
            long? TotalBytes,
            long? FreeBytes,
            string HardwareName,
            string Manufacturer,
            string InterfaceType,
            string MediaType);

        /// <summary>
        /// The field order matches Win32 MINMAXINFO, five POINT pairs laid out sequentially;
        /// reordering the fields breaks marshaling.
        /// </summary>
        private struct MinMaxInfo
        {
            public NativePoint Reserved;
            public NativePoint MaxSize;
            public NativePoint MaxPosition;
            public NativePoint MinTrackSize;
            public NativePoint MaxTrackSize;
        }

        /// <summary>
        /// These numbers differ from ProvisioningStage. Casting one enum to the other by value
        /// shifts stages: for example, MissionDisplayStage.Scan (0) becomes
        /// ProvisioningStage.Welcome.
        /// </summary>
        private enum MissionDisplayStage
        {
            Scan = 0,
            Details = 1,
            Activate = 2,
            Agreements = 3,
            Provision = 4,
            Complete = 5,
        }

        /// <summary>
        /// Size must hold the struct's marshaled size before a Win32 monitor query: 4 + 16 + 16 + 4
        /// = 40 bytes. CharSet has no effect because there are no string fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MonitorInfo
        {
            public int Size;
            public NativeRect MonitorArea;
            public NativeRect WorkArea;
            public uint Flags;
        }

        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Right and Bottom are exclusive edges, so width is Right minus Left: a Left of 0 and a
        /// Right of 1920 give 1920 pixels.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Welcome at 0 and Checklist at 4 shift every later stage up relative to
        /// MissionDisplayStage.
        /// </summary>
        private enum ProvisioningStage
        {
            Welcome = 0,
            Scan = 1,
            Activate = 2,
            Terms = 3,
            Checklist = 4,
            Provision = 5,
            Complete = 6,
        }
    }
}
