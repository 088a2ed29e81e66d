/*
 * Backs a preferences window that edits two settings on a shared xxCaldenixSE object and manages
 * MCP host config files for three hosts. The constructor fills the version list, selects the
 * stored default and checks the stored appearance radio button. Picking a version writes it to the
 * preferences object at once. Save writes the appearance, applies the theme and broadcasts the
 * whole object through ApplicationSettingsDispatcher before closing. The MCP section shows each
 * host's config path and install status and chooses which install, update and remove buttons
 * appear; each install or remove action calls RefreshMcpUi afterwards so the buttons follow the
 * files on disk.
 */
using Convert2IDML.Entities;
using Convert2IDML.Mcp;
using Convert2IDML.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Convert2IDML.WindowsForms
{
    public partial class SystemPreferences : Window
    {
        /// <summary>
        /// Instance supplied by the caller and changed in place: the version handler writes to it
        /// on every selection and SaveSettings writes the appearance before broadcasting this same
        /// object.
        /// </summary>
        private xxCaldenixSE _applicationPreferences;
        /// <summary>
        /// Used only by SaveSettings, to broadcast the updated preferences object.
        /// </summary>
        private ApplicationSettingsDispatcher _applicationSettingsDispatcher;
        /// <summary>
        /// True while this class changes expander states itself, so McpHostExpander_Expanded
        /// ignores the Expanded events raised during that time instead of starting another pass
        /// over the expanders.
        /// </summary>
        private bool _mcpAccordionUpdating;

        public SystemPreferences(xxCaldenixSE applicationPreferences, ApplicationSettingsDispatcher applicationSettingsDispatcher)
        {
            InitializeComponent();
            ApplyProductIcon();
            _applicationPreferences = applicationPreferences;
            _applicationSettingsDispatcher = applicationSettingsDispatcher;
            // The field assignments must come first: selecting an item raises SelectionChanged,
            // and its handler writes into _applicationPreferences.
            LoadInDesignVersions();
            // Runs after the list is filled, because the selection is found by walking the list
            // items.
            SetDefaultVersionFromApplicationPreferences();
            SetAppearanceFromApplicationPreferences();
        }

        private void ApplyProductIcon()
        {
            WindowBranding.ApplyProductIcon(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Status is read when the window loads, so it reflects the config files on disk at
            // that moment.
            RefreshMcpUi();
        }

        private void McpHostExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // Events from programmatic changes, and from senders that are not an Expander, are
            // ignored.
            if (_mcpAccordionUpdating || !(sender is Expander expanded)) return;
            _mcpAccordionUpdating = true;
            try
            {
                // Closes every other host section so at most one stays open, like an accordion.
                foreach (var other in McpHostExpanders())
                {
                    if (!ReferenceEquals(other, expanded) && other.IsExpanded)
                        other.IsExpanded = false;
                }
            }
            finally
            {
                // Resetting in finally keeps the accordion working even if a collapse throws; a
                // flag left true would make every later Expanded event be ignored.
                _mcpAccordionUpdating = false;
            }
        }

        private void McpHostExpander_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only headers that are FrameworkElements are resized; a plain string header has no
            // Width to set.
            if (!(sender is Expander expander) || !(expander.Header is FrameworkElement header)) return;
            const double headerPadding = 40.0;
            // The header is kept 40 pixels narrower than the expander, for example 300 gives 260,
            // and Math.Max keeps the result at zero when the expander is narrower than the
            // padding.
            double targetWidth = Math.Max(0, expander.ActualWidth - headerPadding);
            // Only an unset width or one that differs by more than half a pixel is reassigned, so
            // rounding noise does not keep setting the width and starting further layout passes.
            if (double.IsNaN(header.Width) || Math.Abs(header.Width - targetWidth) > 0.5)
                header.Width = targetWidth;
        }

        private void CollapseAllMcpHostSections()
        {
            // The guard flag is raised so collapsing the sections is not handled as user
            // expansion.
            _mcpAccordionUpdating = true;
            try
            {
                foreach (var expander in McpHostExpanders())
                {
                    expander.IsExpanded = false;
                }
            }
            finally
            {
                _mcpAccordionUpdating = false;
            }
        }

        private IEnumerable<Expander> McpHostExpanders()
        {
            // Fixed set and order of host sections; an expander not yielded here takes no part in
            // the accordion or in CollapseAllMcpHostSections.
            yield return expCursor;
            yield return expClaude;
            yield return expChatGpt;
        }

        private void LoadInDesignVersions()
        {
            // The list is built from one fixed entry rather than read from the machine.
            var indesignVersions = new List<string>();
            indesignVersions.Add("InDesign 2021");
            lstIndesignVersionsInstalled.ItemsSource = indesignVersions;
        }

        // DEVNOTE: Select default version from application preferences
        private void SetDefaultVersionFromApplicationPreferences()
        {
            // With no items there is nothing to select, and the stored default is left as it is.
            if (lstIndesignVersionsInstalled.Items.Count == 0)
                return;

            // DEVNOTE: Loop through the Listbox objects to see which one we need to set it to
            int index = 0;
            // Get the default application from the application preferences
            string defaultApplication = _applicationPreferences.DefaultSystemApplication;
            // Ensure we have set it to something
            if (!string.IsNullOrEmpty(defaultApplication))
            {
                // The index counts items until one matches, so it ends as the position of the
                // first match.
                foreach (string item in lstIndesignVersionsInstalled.Items)
                {
                    // Both sides are uppercased, but trailing whitespace is trimmed only from the
                    // list item; for example the item "ABC " matches a stored "abc", while a
                    // stored "abc " matches nothing.
                    if (item != null && item.ToUpper().TrimEnd() == defaultApplication.ToUpper())
                        break;

                    index++;
                }
            }

            // An empty or null stored default leaves index at 0, so the first item is selected;
            // setting the index raises SelectionChanged, which writes that item's text back to the
            // preferences.
            lstIndesignVersionsInstalled.SelectedIndex = index;
        }

        private void SetAppearanceFromApplicationPreferences()
        {
            // The stored string is parsed to the enum, and each radio button is checked only when
            // its mode equals the parsed value.
            var mode = ThemeManager.ParseAppearanceMode(_applicationPreferences.AppearanceMode);
            rbAppearanceLight.IsChecked = mode == AppAppearanceMode.Light;
            rbAppearanceDark.IsChecked = mode == AppAppearanceMode.Dark;
            rbAppearanceSystem.IsChecked = mode == AppAppearanceMode.System;
        }

        private AppAppearanceMode GetSelectedAppearanceMode()
        {
            // Light is tested first, then System; if neither is checked the result is Dark.
            if (rbAppearanceLight.IsChecked == true) return AppAppearanceMode.Light;
            if (rbAppearanceSystem.IsChecked == true) return AppAppearanceMode.System;
            return AppAppearanceMode.Dark;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Settings are applied before the window closes, so the theme and broadcast happen
            // while the window still exists.
            SaveSettings();
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only closes: the appearance is not written, but a version picked in the list
            // has already been stored on the preferences object by its SelectionChanged handler.
            Close();
        }

        // DEVNOTE: Save Preferences in their default locations
        private void SaveSettings()
        {
            // The mode is stored in its persistence form first, then the theme is applied, then
            // the object is broadcast, so listeners receive the new appearance value along with
            // any version already selected.
            var mode = GetSelectedAppearanceMode();
            _applicationPreferences.AppearanceMode = ThemeManager.ToPersistenceValue(mode);
            ThemeManager.ApplyTheme(mode);
            _applicationSettingsDispatcher.BroadcastApplicationSettingsUpdateEvent(_applicationPreferences);
        }

        // DEVNOTE: Update the default version in the preferences
        private void lstIndesignVersionsInstalled_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, and indexing Items with it would
            // throw.
            if (lstIndesignVersionsInstalled.SelectedIndex < 0)
                return;

            // The item's ToString text is what gets stored, which is the same string
            // SetDefaultVersionFromApplicationPreferences compares against later.
            _applicationPreferences.DefaultSystemApplication = lstIndesignVersionsInstalled.Items[lstIndesignVersionsInstalled.SelectedIndex].ToString();
        }

        private void RefreshMcpUi()
        {
            // The helper path may be null; each Status call receives it as is and reports the
            // result through its InstallStatus.
            var helper = McpHelperLocator.ResolveHelperPath();
            var cursorConfig = McpCursorConfig.DefaultConfigPath();
            var claudeConfig = McpClaudeDesktopConfig.DefaultConfigPath();
            var codexConfig = McpCodexConfig.DefaultConfigPath();

            // The config paths are shown whatever the status, so the user can see where each file
            // is expected.
            txtCursorPath.Text = cursorConfig;
            txtClaudePath.Text = claudeConfig;
            txtChatGptPath.Text = codexConfig;

            var cursorStatus = McpCursorConfig.Status(helper, cursorConfig);
            var claudeStatus = McpClaudeDesktopConfig.Status(helper, claudeConfig);
            var codexStatus = McpCodexConfig.Status(helper, codexConfig);

            // The first host's status text gets no extra suffix or hint, unlike the other two
            // hosts.
            txtCursorStatus.Text = "Status: " + McpServersConfigFile.StatusDisplayText(cursorStatus);

            var claudeStatusText = McpServersConfigFile.StatusDisplayText(claudeStatus);
            // The not-found suffix is added only when the helper itself was found, so a missing
            // helper is not reported together with the suffix.
            if (claudeStatus != McpServersConfigFile.InstallStatus.HelperNotFound)
                claudeStatusText = McpClaudeDesktopConfig.AppendNotFoundSuffix(claudeStatusText);
            // A non-null hint is joined to the status with a middle-dot separator.
            var orphanHint = McpClaudeDesktopConfig.GetOrphanRoamingHint();
            if (orphanHint != null)
                claudeStatusText += " · " + orphanHint;
            txtClaudeStatus.Text = "Status: " + claudeStatusText;

            var codexStatusText = McpServersConfigFile.StatusDisplayText(codexStatus);
            if (codexStatus != McpServersConfigFile.InstallStatus.HelperNotFound)
                codexStatusText = McpCodexConfig.AppendNotFoundSuffix(codexStatusText);
            txtChatGptStatus.Text = "Status: " + codexStatusText;
            // Button states are set last, from the same statuses shown in the text, so the text
            // and the buttons always agree for one refresh.
            ApplyVisibility(cursorStatus, btnCursorInstall, btnCursorRemove, "Install Cursor MCP", "Update Cursor MCP");
            ApplyVisibility(claudeStatus, btnClaudeInstall, btnClaudeRemove, "Install Claude Desktop MCP", "Update Claude Desktop MCP");
            ApplyVisibility(codexStatus, btnChatGptInstall, btnChatGptRemove, "Install ChatGPT Desktop MCP", "Update ChatGPT Desktop MCP");
        }

        private static void ApplyVisibility(
            McpServersConfigFile.InstallStatus status,
            Button installButton,
            Button removeButton,
            string installLabel,
            string updateLabel)
        {
            // Maps each status to the install and remove buttons; for example
            // InstalledPathOutdated shows both buttons and gives the install button the update
            // label.
            switch (status)
            {
                case McpServersConfigFile.InstallStatus.NotInstalled:
                    installButton.Visibility = Visibility.Visible;
                    removeButton.Visibility = Visibility.Collapsed;
                    // The label is reset here because an earlier refresh may have left the update
                    // label on the button.
                    installButton.Content = installLabel;
                    break;
                case McpServersConfigFile.InstallStatus.InstalledPathMatches:
                    // With a matching path only removal is offered; the install label is left
                    // unchanged since the button is hidden.
                    installButton.Visibility = Visibility.Collapsed;
                    removeButton.Visibility = Visibility.Visible;
                    break;
                case McpServersConfigFile.InstallStatus.InstalledPathOutdated:
                    installButton.Visibility = Visibility.Visible;
                    removeButton.Visibility = Visibility.Visible;
                    installButton.Content = updateLabel;
                    break;
                default:
                    // HelperNotFound and any other status hide both buttons, since nothing can be
                    // installed or removed in that state.
                    installButton.Visibility = Visibility.Collapsed;
                    removeButton.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private void btnRevealHelper_Click(object sender, RoutedEventArgs e)
        {
            var path = McpHelperLocator.ResolveHelperPath();
            // A null path means the helper was not located, so a warning replaces the Explorer
            // call.
            if (path == null)
            {
                MessageBox.Show(this,
                    "OmniCaldenixMCPServer.exe was not found next to OmniCaldenix SE. " +
                    "Reinstall OmniCaldenix SE or rebuild so the helper is copied to the app folder.",
                    "Helper not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Shell failures are caught and shown instead of propagating out of the click
                // handler.
                ShellPathLaunch.RevealInExplorer(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Reveal helper", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCursorInstall_Click(object sender, RoutedEventArgs e)
        {
            RunInstall("Cursor", McpCursorConfig.DefaultConfigPath(), isClaude: false);
        }

        private void btnClaudeInstall_Click(object sender, RoutedEventArgs e)
        {
            RunInstall("Claude Desktop", McpClaudeDesktopConfig.DefaultConfigPath(), isClaude: true);
        }

        /// <summary>
        /// Shared install path for the two JSON hosts: isClaude chooses McpClaudeDesktopConfig or
        /// McpCursorConfig for the install and adds that host's extra notes to the message.
        /// </summary>
        private void RunInstall(string hostName, string configPath, bool isClaude)
        {
            var helper = McpHelperLocator.ResolveHelperPath();
            if (helper == null)
            {
                MessageBox.Show(this,
                    "OmniCaldenixMCPServer.exe was not found. Install cannot write a host config without the helper.",
                    "Helper not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Refreshing here updates the buttons to the helper-missing state even though no
                // install was attempted.
                RefreshMcpUi();
                return;
            }

            try
            {
                // Checked before Install runs, so the note about the prior roaming config reflects
                // what existed before this config was written.
                var orphanSuppression = isClaude && McpClaudeDesktopConfig.HasOrphanRoamingCaldenixConversion();
                var outcome = isClaude
                    ? McpClaudeDesktopConfig.Install(helper, configPath)
                    : McpCursorConfig.Install(helper, configPath);
                // Any outcome other than Updated is reported as Installed.
                var verb = outcome == McpServersConfigFile.InstallOutcome.Updated ? "Updated" : "Installed";
                var message =
                    verb + " OmniCaldenix for " + hostName + "." + Environment.NewLine + Environment.NewLine +
                    "If status shows Installed · path outdated, click Update — Cursor may still use a direct helper command (needs cmd /c), " +
                    "or OmniCaldenix may still point at omnimarkz-mcp-server.exe (helper basename moved again after TICKET-0075; no dual-binary). " +
                    "Older caldenix-conversion / SolvoZo.exe configs still need Install / Re-Install (status shows Not installed until then).";
                if (isClaude)
                {
                    if (orphanSuppression)
                    {
                        message += Environment.NewLine + Environment.NewLine +
                            "Prior Roaming config ignored — Claude reads the MSIX LocalCache path; use Install / Reveal here (Re-Install if you still have caldenix-conversion only under Roaming).";
                    }

                    // The config is written whether or not the host seems to be installed, and the
                    // message only adds a warning.
                    if (!McpClaudeDesktopConfig.LooksInstalled())
                    {
                        message += Environment.NewLine + Environment.NewLine +
                            "Claude Desktop does not appear to be installed. The config file was still written; " +
                            "install Claude Desktop to use the tools.";
                    }
                    // The closing advice depends on whether the host is running at this moment, as
                    // reported by GetRunningState.
                    message += Environment.NewLine + Environment.NewLine +
                        McpClaudeDesktopConfig.InstallSuccessMessage(McpClaudeDesktopConfig.GetRunningState());
                }
                else
                {
                    message += Environment.NewLine + Environment.NewLine +
                        "Reload the Cursor window (Developer: Reload Window) or restart Cursor so OmniCaldenix MCP tools appear.";
                }

                MessageBox.Show(this, message, hostName + " MCP", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (McpServersConfigFile.ConfigException ex)
            {
                MessageBox.Show(this, ex.Message, hostName + " MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, hostName + " MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Runs after success or a caught failure, so the status and buttons follow whatever
            // the file now contains.
            RefreshMcpUi();
        }

        private void btnCursorRemove_Click(object sender, RoutedEventArgs e)
        {
            RunRemove("Cursor", McpCursorConfig.DefaultConfigPath());
        }

        private void btnClaudeRemove_Click(object sender, RoutedEventArgs e)
        {
            RunRemove("Claude Desktop", McpClaudeDesktopConfig.DefaultConfigPath());
        }

        private void RunRemove(string hostName, string configPath)
        {
            try
            {
                // The shared McpServersConfigFile.Remove serves both JSON hosts; only the path
                // differs, and NothingToRemove chooses the message.
                var outcome = McpServersConfigFile.Remove(configPath);
                var message = outcome == McpServersConfigFile.RemoveOutcome.NothingToRemove
                    ? "Nothing to remove for " + hostName + "."
                    : "Removed OmniCaldenix from " + hostName + ".";
                MessageBox.Show(this, message, hostName + " MCP", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (McpServersConfigFile.ConfigException ex)
            {
                MessageBox.Show(this, ex.Message, hostName + " MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, hostName + " MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Refreshes after success or a caught failure, as RunInstall does.
            RefreshMcpUi();
        }

        private void btnCursorCopy_Click(object sender, RoutedEventArgs e)
        {
            CopyConfig("Cursor", cursorShape: true);
        }

        private void btnClaudeCopy_Click(object sender, RoutedEventArgs e)
        {
            CopyConfig("Claude Desktop", cursorShape: false);
        }

        private void CopyConfig(string hostName, bool cursorShape)
        {
            var helper = McpHelperLocator.ResolveHelperPath();
            // The snippet embeds the helper path, so without it nothing is built or copied.
            if (helper == null)
            {
                MessageBox.Show(this,
                    "OmniCaldenixMCPServer.exe was not found; cannot build a config snippet.",
                    "Helper not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            try
            {
                // cursorShape chooses McpCursorConfig's own builder; otherwise the generic builder
                // is used with the DirectHelper launch shape.
                var json = cursorShape
                    ? McpCursorConfig.BuildCopyConfigJson(helper)
                    : McpServersConfigFile.BuildCopyConfigJson(helper, McpServersConfigFile.LaunchShape.DirectHelper);
                // Clipboard failures are caught below and shown rather than ending the handler
                // with an exception.
                Clipboard.SetText(json);
                MessageBox.Show(this,
                    "Copied " + hostName + " MCP config JSON to the clipboard.",
                    hostName + " MCP",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, hostName + " MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCursorReveal_Click(object sender, RoutedEventArgs e)
        {
            RevealConfig(McpCursorConfig.DefaultConfigPath(), "Cursor");
        }

        private void btnClaudeReveal_Click(object sender, RoutedEventArgs e)
        {
            RevealConfig(McpClaudeDesktopConfig.DefaultConfigPath(), "Claude Desktop");
        }

        private void btnChatGptInstall_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors RunInstall for the third host, which uses McpCodexConfig and a message that
            // also names the config file path.
            var helper = McpHelperLocator.ResolveHelperPath();
            if (helper == null)
            {
                MessageBox.Show(this,
                    "OmniCaldenixMCPServer.exe was not found. Install cannot write a host config without the helper.",
                    "Helper not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                RefreshMcpUi();
                return;
            }

            try
            {
                var configPath = McpCodexConfig.DefaultConfigPath();
                // The path read just before is passed in and also shown in the message, so the
                // user sees exactly which file was written.
                var outcome = McpCodexConfig.Install(helper, configPath);
                var verb = outcome == McpServersConfigFile.InstallOutcome.Updated ? "Updated" : "Installed";
                var message = verb + " OmniCaldenix in:" + Environment.NewLine + configPath
                    + Environment.NewLine + Environment.NewLine
                    + "If OmniCaldenix still pointed at omnimarkz-mcp-server.exe, use Update when status shows Installed · path outdated (helper basename moved again after TICKET-0075; no dual-binary). "
                    + "Older caldenix-conversion / SolvoZo.exe configs still need Install / Re-Install (status shows Not installed until then).";
                // As with RunInstall, the file is written even when the host does not appear
                // installed, and only a warning is added.
                if (!McpCodexConfig.LooksInstalled())
                {
                    message += Environment.NewLine + Environment.NewLine
                        + "ChatGPT Desktop does not appear to be installed. The config file was still written; "
                        + "install ChatGPT Desktop (or Codex) to use the tools.";
                }
                message += Environment.NewLine + Environment.NewLine +
                    McpCodexConfig.InstallSuccessMessage(McpCodexConfig.GetRunningState());

                MessageBox.Show(this, message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (McpCodexConfig.ConfigException ex)
            {
                MessageBox.Show(this, ex.Message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            RefreshMcpUi();
        }

        private void btnChatGptRemove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike RunRemove, this Remove takes no path and works out the file itself.
                var outcome = McpCodexConfig.Remove();
                var message = outcome == McpServersConfigFile.RemoveOutcome.NothingToRemove
                    ? "Nothing to remove for ChatGPT Desktop."
                    : "Removed OmniCaldenix from ChatGPT Desktop. Restart ChatGPT Desktop / Codex if they were using this config.";
                MessageBox.Show(this, message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (McpCodexConfig.ConfigException ex)
            {
                MessageBox.Show(this, ex.Message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            RefreshMcpUi();
        }

        private void btnChatGptCopy_Click(object sender, RoutedEventArgs e)
        {
            var helper = McpHelperLocator.ResolveHelperPath();
            if (helper == null)
            {
                MessageBox.Show(this,
                    "OmniCaldenixMCPServer.exe was not found; cannot build a config snippet.",
                    "Helper not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // This host gets a TOML snippet, built from the helper path, instead of JSON.
                Clipboard.SetText(McpCodexConfig.BuildCopyConfigToml(helper));
                MessageBox.Show(this,
                    "Copied ChatGPT Desktop / Codex MCP TOML to the clipboard.",
                    "ChatGPT Desktop MCP",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnChatGptReveal_Click(object sender, RoutedEventArgs e)
        {
            RevealConfig(McpCodexConfig.DefaultConfigPath(), "ChatGPT Desktop");
        }

        private void btnChatGptCopyHelper_Click(object sender, RoutedEventArgs e)
        {
            var helper = McpHelperLocator.ResolveHelperPath();
            if (helper == null)
            {
                MessageBox.Show(this,
                    "OmniCaldenixMCPServer.exe was not found.",
                    "Helper not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Copies the raw helper path itself, not a config snippet.
                Clipboard.SetText(helper);
                MessageBox.Show(this,
                    "Copied MCP helper path to the clipboard.",
                    "ChatGPT Desktop MCP",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnChatGptCopyAllowlist_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // No helper lookup is needed because the allowlist sample does not include the
                // helper path.
                Clipboard.SetText(McpCodexConfig.BuildAllowlistSample());
                MessageBox.Show(this,
                    "Copied CALDENIX_MCP_ALLOWED_ROOTS sample (semicolon-separated Windows roots) to the clipboard.",
                    "ChatGPT Desktop MCP",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "ChatGPT Desktop MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RevealConfig(string configPath, string hostName)
        {
            // A missing file gives an information message pointing to Install instead of calling
            // the shell; no refresh follows because nothing changed.
            if (!File.Exists(configPath))
            {
                MessageBox.Show(this,
                    hostName + " config was not found:" + Environment.NewLine + configPath
                    + Environment.NewLine + Environment.NewLine
                    + "Use Install to create it.",
                    hostName + " MCP",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                // Shell failures are shown in an error box under the host's title.
                ShellPathLaunch.RevealInExplorer(configPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, hostName + " MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
