/*
 * Holds the application's configuration as a stack of Settings objects, and Current is always the
 * top entry. Load pushes a freshly read object, PushCopy starts an editable copy, and Pop either
 * discards the copy or commits it over the entry beneath. The private loading constructor
 * normalizes the operation mode, device list, selected device and update interval right after the
 * base class reads the file, so later code can rely on those rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FiscalPrinter
{
    public class Settings : SettingsBase
    {
        public static void Load(string configFileName)
        {
            // Each call pushes another entry instead of replacing one, so a second Load makes the
            // new object Current and leaves the old one beneath.
            var settings = new Settings(configFileName);

            Stack.Push(settings);
        }

        /// <summary>
        /// Later edits go to the pushed copy, since Current reads the top; Pop then decides which
        /// of the two to keep.
        /// </summary>
        public static void PushCopy()
        {
            // Copies the top entry through the base copy constructor, so edits start from whatever
            // is Current now.
            var settings = Current.Clone();
            Stack.Push(settings);
        }

        /// <summary>
        /// Drops the top copy; with replacePreviousWithCurrent it keeps that copy in place of the
        /// one beneath. From [loaded, edited], true leaves [edited] and false leaves [loaded]. The
        /// bottom entry is never popped.
        /// </summary>
        public static void Pop(bool replacePreviousWithCurrent)
        {
            if (Stack.Count > 1)
            {
                var previousSettings = Stack.Pop();
                if (replacePreviousWithCurrent)
                {
                    // previousSettings holds the popped top entry; this discards the entry beneath
                    // and pushes the top one back in its place.
                    Stack.Pop();
                    Stack.Push(previousSettings);
                }
            }
            else
            {
                // Throwing here keeps at least one entry, so after Load, Current never meets an
                // empty stack.
                throw new Exception("Invalid operation. Cannot pop the only settings object from stack.");
            }
        }

        /// <summary>
        /// Peek throws on an empty stack, so Load must run before this is read.
        /// </summary>
        public static Settings Current
        {
            get
            {
                return Stack.Peek();
            }
        }

        private Settings Clone()
        {
            return new Settings(this);
        }

        /// <summary>
        /// These two carry no Setting attribute, unlike the properties below.
        /// </summary>
        public string ServiceName { get; set; } = "pridenex.online";
        public string DDDPrinterName { get; set; } = "PELLATOR Solutions Fiscal Printer";

        /// <summary>
        /// Shared by all callers and the only store of settings; Load must push before Current,
        /// PushCopy or Pop are used.
        /// </summary>
        private static readonly Stack<Settings> Stack = new Stack<Settings>();

        /// <summary>
        /// Used only by Clone.
        /// </summary>
        private Settings(Settings originalToClone)
            : base(originalToClone)
        {
        }

        /// <summary>
        /// Private, so files are read only through Load.
        /// </summary>
        private Settings(string configFileName)
            : base(configFileName, false)
        {
            // Empty, "demo" and "development" in any case all become "auto".
            if (string.IsNullOrEmpty(this.DeviceOperationMode) || string.Equals(this.DeviceOperationMode, "demo", StringComparison.OrdinalIgnoreCase) || string.Equals(this.DeviceOperationMode, "development", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "Demo" or an empty value is stored as "auto", while "test" or
                // "prod" stay as read.
                this.DeviceOperationMode = "auto";
            }

            if ((this.AvailableDeviceIds != null) && (this.AvailableDeviceIds.Count > 0))
            {
                // Blank entries are dropped and the rest trimmed; duplicates are kept.
                this.AvailableDeviceIds = new List<string>(this.AvailableDeviceIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()));

                // The first listed id is used only when no DeviceId was stored.
                if ((this.AvailableDeviceIds.Count > 0) && string.IsNullOrEmpty(this.DeviceId))
                {
                    // Example: [" A ", "", "b"] with no stored DeviceId becomes ["A", "b"] with
                    // DeviceId "A".
                    this.DeviceId = this.AvailableDeviceIds[0];
                }
            }

            // A set DeviceId missing from the list (compared ignoring case) is appended, creating
            // the list if needed, so a non-empty DeviceId is always listed after loading.
            if (!string.IsNullOrEmpty(this.DeviceId) && ((this.AvailableDeviceIds == null) || (this.AvailableDeviceIds.FindIndex(id => string.Equals(id, this.DeviceId, StringComparison.OrdinalIgnoreCase)) == -1)))
            {
                if (this.AvailableDeviceIds == null)
                {
                    this.AvailableDeviceIds = new List<string>();
                }

                // Example: DeviceId "C" with list ["A", "b"] gives ["A", "b", "C"], while DeviceId
                // "a" matches "A" and adds nothing.
                this.AvailableDeviceIds.Add(this.DeviceId);
            }

            // Zero or negative intervals fall back to 24 hours.
            if (this.UpdateCheckIntervalHours <= 0)
            {
                this.UpdateCheckIntervalHours = 24;
            }
        }

        [Setting(Name = "url.base", Trim = true, TrimExtraChars = new char[] { '/' })]
        public string UrlBaseWithoutTrailingSlash { get; set; }

        [Setting(Name = "auth.username", Trim = true)]
        public string InteractiveUsername { get; set; }

        [Setting(Name = "auth.encrypted-password", Trim = true, Encrypted = true)]
        public string InteractivePassword { get; set; }

        [Setting(Name = "auth.silent", Trim = true)]
        public bool SilentInteractiveAuth { get; set; }

        [Setting(Name = "auth.organization.id", Trim = true)]
        public string OrganizationId { get; set; }

        [Setting(Name = "device.id")]
        public string DeviceId { get; set; }

        [Setting(Name = "device.available-ids")]
        public List<string> AvailableDeviceIds { get; set; }

        [Setting(Name = "device.operation-mode")]
        public string DeviceOperationMode { get; set; }

        [Setting(Name = "device.link-dummy")]
        public bool DeviceLinkDummy { get; set; }

        [Setting(Name = "printer.name", Trim = true)]
        public string PrinterName { get; set; }

        [Setting(Name = "printer.use-alternative-way")]
        public bool UseAlternativePrintingWay { get; set; }

        [Setting(Name = "l10n.culture", Trim = true)]
        public string LocalizationCulture { get; set; }

        [Setting(Name = "debug-fx.enabled")]
        public bool AreDebugFunctionsEnabled { get; set; }

        [Setting(Name = "allow-multiple-devices.enabled")]
        public bool AllowMultipleDevices { get; set; }

        [Setting(Name = "auto-updates.disabled")]
        public bool UpdatesDisabled { get; set; }

        [Setting(Name = "auto-update.auto-interval-hours")]
        public int UpdateCheckIntervalHours { get; set; }

        [Setting(Name = "auto-update.last-check")]
        public DateTime LastUpdateCheck { get; set; }

        /// <summary>
        /// Compares ignoring case and returns the first match, or -1 for an empty id or no list.
        /// </summary>
        public int GetIndexOfDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId) || (this.AvailableDeviceIds == null))
            {
                return -1;
            }

            // Duplicates survive loading, so with ["A", "a"] a search for "A" returns 0.
            for (var idx = 0; idx < this.AvailableDeviceIds.Count; idx++)
            {
                if (string.Equals(deviceId, this.AvailableDeviceIds[idx], StringComparison.OrdinalIgnoreCase))
                {
                    return idx;
                }
            }

            return -1;
        }

        public L10N.L10NString GetLocalizedInfoHeader()
        {
            // Works on local copies, so forcing the test mode below leaves the stored
            // DeviceOperationMode unchanged.
            var deviceId = this.DeviceId;
            var deviceOperationMode = this.DeviceOperationMode;
            // Without a device the test header is shown whatever the stored mode.
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceOperationMode = "test";
            }
            // Trimming and lowercasing make " PROD " select the prod header.
            switch (deviceOperationMode?.Trim().ToLowerInvariant())
            {
                case "test": return L10N.UiText_TestOperationModeInfoHeader;
                case "prod": return L10N.UiText_ProdOperationModeInfoHeader;
                // Any other mode, including "auto" and null, gets the auto header.
                default: return L10N.UiText_AutoOperationModeInfoHeader;
            }
        }
    }
}
