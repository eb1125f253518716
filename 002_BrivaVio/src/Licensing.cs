/*
 * Decides whether the add-in's features are on for this Windows user and machine, and exposes the
 * result through IsActive. CheckAndActivateAsync reads the stored email, last-success time and
 * previous-active flag from DPAPI-protected binary values under a per-user registry key. It hashes
 * hardware and machine identifiers into a device id, then either sends a heartbeat to the
 * licensing server or runs an emailed one-time-code sign-in. That sign-in includes a dialog for
 * freeing a device slot when the server reports the device limit is reached. Successful checks
 * write back the timestamp and flag; otherwise a 24-hour offline grace window applies or features
 * are turned off. SignOutAsync deregisters the device on the server and deletes every stored
 * value.
 */
using System;
using System.Management;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

public static class Licensing
{
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER holding every stored value (UserEmail, LastSuccessTime,
    /// WasActive), so deleting it resets all local licensing state at once.
    /// </summary>
    private const string RegistryKeyPath = "Software\\CaldeTia";
    /// <summary>
    /// Base address only; the endpoint paths for heartbeat, one-time-code request and verify, and
    /// device deactivation are appended where each request is sent.
    /// </summary>
    private const string WorkerUrl = "https://authentication.caldetia.example";

    // Activation state (single source of truth)
    private static bool _isActive = false;
    /// <summary>
    /// Starts false and is changed only by CheckAndActivateAsync and SignOutAsync, so it reads
    /// false until a check has completed successfully.
    /// </summary>
    public static bool IsActive => _isActive;

    // ---------------- DEVICE IDENTIFIER ---------------- //
    private static string GetDeviceId()
    {
        // The "N/A" fallback keeps the hash input defined when WMI returns no rows or a null
        // property, so the id is still produced, just from less hardware data.
        string cpuId = "N/A";
        string motherboardId = "N/A";

        // Only the first WMI result is used because of the break, so on multi-processor or
        // multi-board machines the id depends on enumeration order.
        using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
            foreach (var obj in searcher.Get()) { cpuId = obj["ProcessorId"]?.ToString() ?? "N/A"; break; }

        using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
            foreach (var obj in searcher.Get()) { motherboardId = obj["SerialNumber"]?.ToString() ?? "N/A"; break; }

        string computerName = Environment.MachineName;

        // The parts are joined with no separator before hashing. SHA-256 gives 32 bytes, which is
        // 44 Base64 characters including one '=' pad; stripping '/', '+' and '=' leaves at most 43
        // characters, fewer when '/' or '+' appear.
        string combinedId = cpuId + motherboardId + computerName;
        using (SHA256 sha256 = SHA256.Create())
            return Convert.ToBase64String(
                sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedId))
            ).Replace("/", "").Replace("+", "").Replace("=", "");
    }

    // ---------------- DPAPI HELPERS ---------------- //
    private static byte[] Encrypt(string data) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(data), null, DataProtectionScope.LocalMachine);

    /// <summary>
    /// Uses LocalMachine scope, so data protected on another machine cannot be read here. Any
    /// failure, including corrupt or foreign bytes, yields null, which callers treat exactly like a
    /// missing value.
    /// </summary>
    private static string Decrypt(byte[] data)
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine));
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null when the subkey or value is absent, when the value is not binary, or when
    /// decryption fails; callers never see an exception from a missing key.
    /// </summary>
    private static string GetStoredValue(string key)
    {
        using (var registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
        { var encrypted = registryKey?.GetValue(key) as byte[]; return encrypted != null ? Decrypt(encrypted) : null; }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it on first use, and SetValue overwrites any earlier
    /// value, so repeated saves simply replace the stored entry.
    /// </summary>
    private static void SetStoredValue(string key, string value)
    {
        using (var registryKey = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
        { registryKey.SetValue(key, Encrypt(value), RegistryValueKind.Binary); }
    }

    // ---------------- INTERNET CHECK ---------------- //
    private static async Task<bool> HasInternetConnection()
    {
        // GetAsync does not throw on error status codes, so any HTTP response counts as connected;
        // only exceptions, including the 5-second timeout, make this return false.
        try
        {
            using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) })
            { await client.GetAsync("https://www.google.com"); return true; }
        }
        catch { return false; }
    }

    // ---------------- MAIN LICENSE CHECK ---------------- //
    public static async Task CheckAndActivateAsync()
    {
        string email = GetStoredValue("UserEmail");
        string deviceId = GetDeviceId();
        string lastSuccessStr = GetStoredValue("LastSuccessTime");
        // A missing or unparsable timestamp becomes DateTime.MinValue, which makes the age
        // enormous and forces a full sign-in. RoundtripKind keeps the UTC kind written by the "o"
        // format below.
        DateTime lastSuccessTime = DateTime.TryParse(lastSuccessStr, null, DateTimeStyles.RoundtripKind, out DateTime tmp) ? tmp : DateTime.MinValue;
        // True only when the stored text parses as "true"; a missing or unreadable value counts as
        // not previously active, which blocks the offline grace path.
        bool wasActive = bool.TryParse(GetStoredValue("WasActive"), out bool wa) && wa;

        // On first run, or after sign-out, the user is asked for an email. Cancelling shows the
        // disabled message and returns without touching _isActive.
        if (string.IsNullOrEmpty(email))
        {
            email = PromptForEmail("Enter your email to activate your subscription:");
            if (string.IsNullOrEmpty(email))
            { DisableAddIn(); return; }
        }

        bool sessionOk = false;
        var age = (DateTime.UtcNow - lastSuccessTime);
        // Example: a last success 59 days ago permits a heartbeat; at 60 days or more the
        // heartbeat is skipped and the code goes straight to the one-time-code loop.
        bool mustRefresh = (age.TotalDays >= 60);
        // Without connectivity no server call is attempted and control drops straight to the
        // offline grace check below.
        bool hasNet = await HasInternetConnection();

        if (hasNet)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    if (!mustRefresh)
                    {
                        var hb = new { Email = email, DeviceId = deviceId, DeviceName = Environment.MachineName };
                        var hbJson = JsonSerializer.Serialize(hb);
                        var hbResp = await client.PostAsync($"{WorkerUrl}/session/heartbeat", new StringContent(hbJson, Encoding.UTF8, "application/json"));
                        var hbBody = await hbResp.Content.ReadAsStringAsync();
                        // An empty body gives a null document, which fails the check below. A
                        // non-JSON body makes Parse throw, and that exception is handled by the
                        // catch further down.
                        var doc = hbBody.Length > 0 ? JsonNode.Parse(hbBody)?.AsObject() : null;

                        // Requires both a success status and "active": true. Any other answer
                        // falls through to the re-authentication loop with the same email, and
                        // UserEmail is not rewritten on this path.
                        if (hbResp.IsSuccessStatusCode && doc != null && (doc["active"]?.GetValue<bool>() ?? false))
                        {
                            sessionOk = true;
                            SetStoredValue("LastSuccessTime", DateTime.UtcNow.ToString("o"));
                            SetStoredValue("WasActive", "true");
                            _isActive = true;
                            // Returning here skips the grace logic and the final assignment, since
                            // the state has already been settled and saved.
                            return;
                        }
                    }

                    // ---------- INLINE RE-AUTH LOOP (max 8) ----------
                    for (int attempt = 0; attempt < 8; attempt++)
                    {
                        // The email is cleared when the user cancels the code dialog, so the next
                        // pass asks for it again; cancelling this prompt ends the check with
                        // features off.
                        if (string.IsNullOrEmpty(email))
                        {
                            email = PromptForEmail("Enter your email to activate your subscription:");
                            if (string.IsNullOrEmpty(email)) { _isActive = false; DisableAddIn(); return; }
                        }

                        // Request OTP
                        var reqBody = new StringContent(
                            JsonSerializer.Serialize(new { email }),
                            Encoding.UTF8, "application/json");
                        // A failed code request ends the whole check with features disabled and
                        // without falling back to the offline grace window.
                        var reqResp = await client.PostAsync($"{WorkerUrl}/otp/request", reqBody);
                        if (!reqResp.IsSuccessStatusCode)
                        {
                            MessageBox.Show($"Error requesting code (HTTP {(int)reqResp.StatusCode}).", "Sign In", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            _isActive = false; DisableAddIn();
                            return;
                        }

                        // Prompt for OTP
                        string otp = PromptForCode("We emailed you a 6-digit code. Enter it here:");
                        // Cancelling the code dialog restarts the loop with a fresh email prompt.
                        // After eight passes the loop ends with sessionOk false and control
                        // reaches the grace check.
                        if (string.IsNullOrEmpty(otp))
                        {
                            email = null;
                            continue; // re-prompt email
                        }

                        // Verify
                        var verBody = new StringContent(
                            JsonSerializer.Serialize(new { email, code = otp, device_id = deviceId, device_name = Environment.MachineName }),
                            Encoding.UTF8, "application/json");
                        // Sends the same device id and machine name as the heartbeat, so the
                        // server can tie this device to the email on success.
                        var verResp = await client.PostAsync($"{WorkerUrl}/otp/verify", verBody);
                        HttpResponseMessage finalResp = verResp;
                        var verText = await finalResp.Content.ReadAsStringAsync();
                        var verDoc = verText.Length > 0 ? JsonNode.Parse(verText)?.AsObject() : null;

                        // Both "ok" and "active" must be true. The email is persisted only here,
                        // so a typed address is saved only after the server has verified it.
                        if (finalResp.IsSuccessStatusCode && verDoc != null && (verDoc["ok"]?.GetValue<bool>() ?? false) && (verDoc["active"]?.GetValue<bool>() ?? false))
                        {
                            sessionOk = true;
                            SetStoredValue("UserEmail", email);
                            SetStoredValue("LastSuccessTime", DateTime.UtcNow.ToString("o"));
                            SetStoredValue("WasActive", "true");
                            break;
                        }

                        // Limit reached? Offer to remove one and continue
                        if (verDoc != null && (verDoc["over_limit"]?.GetValue<bool>() ?? false) && verDoc["devices"] is JsonArray devices)
                        {
                            // perUserLimit is used only for the dialog text; the list itself comes
                            // entirely from the server's "devices" array.
                            string deactivateDeviceId = PromptToRemoveDevice(devices, perUserLimit: 2);
                            if (!string.IsNullOrEmpty(deactivateDeviceId))
                            {
                                // Deactivate chosen device, then re-verify same OTP
                                var deactBody = new StringContent(
                                    JsonSerializer.Serialize(new { email, device_id = deactivateDeviceId }),
                                    Encoding.UTF8, "application/json");
                                // The deactivation response is not inspected; whether it worked is
                                // judged only by the verification that follows.
                                await client.PostAsync($"{WorkerUrl}/device/deactivate", deactBody);

                                // Re-verifies with the code the user already typed, so no new code
                                // is requested after a device is freed.
                                verBody = new StringContent(
                                    JsonSerializer.Serialize(new { email, code = otp, device_id = deviceId, device_name = Environment.MachineName }),
                                    Encoding.UTF8, "application/json");
                                var verResp2 = await client.PostAsync($"{WorkerUrl}/otp/verify", verBody);
                                var verText2 = await verResp2.Content.ReadAsStringAsync();
                                var verDoc2 = JsonNode.Parse(verText2)?.AsObject();

                                if (verResp2.IsSuccessStatusCode && verDoc2 != null && (verDoc2["ok"]?.GetValue<bool>() ?? false) && (verDoc2["active"]?.GetValue<bool>() ?? false))
                                {
                                    sessionOk = true;
                                    SetStoredValue("UserEmail", email);
                                    SetStoredValue("LastSuccessTime", DateTime.UtcNow.ToString("o"));
                                    SetStoredValue("WasActive", "true");
                                    break;
                                }
                                else
                                {
                                    // Ends the loop with sessionOk still false, so the method
                                    // continues to the offline grace check rather than retrying.
                                    MessageBox.Show("Activation failed after deactivation.", "Sign In", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    break; // stop trying
                                }
                            }
                            else
                            {
                                // Reached when the user closes the device dialog or confirms
                                // without selecting a device; it also ends the loop and leads to
                                // the grace check.
                                MessageBox.Show("Device limit not resolved.", "Sign In", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break; // stop trying
                            }
                        }
                        else
                        {
                            // Invalid OTP or other failure - report and stop
                            string reason = verDoc?["reason"]?.ToString() ?? $"HTTP {(int)verResp.StatusCode}";
                            // Shows the server's "reason" text when present, otherwise the status
                            // code, for example "Login failed: HTTP 401".
                            MessageBox.Show($"Login failed: {reason}", "Sign In", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches network errors, JSON parse errors and GetValue<bool> type mismatches
                // from any request above; after the message, flow continues to the success test
                // and then the grace check.
                MessageBox.Show("Connection error: " + ex.Message, "Sign In", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Only a successful verify inside the loop reaches this point with sessionOk true; a
            // heartbeat success has already returned.
            if (sessionOk) { _isActive = true; return; }
        }

        // Offline grace (24h)
        if (!sessionOk && wasActive)
        {
            // Applies both offline and after a failed online attempt. Example: WasActive true and
            // a last success 23 hours ago keeps features on; at 25 hours they are disabled.
            if ((DateTime.UtcNow - lastSuccessTime).TotalHours < 24)
                sessionOk = true;
        }

        // Final state for every path that did not return earlier; failure also shows the disabled
        // message.
        _isActive = sessionOk;
        if (!sessionOk) DisableAddIn();
    }

    // ---------------- USER PROMPTS ---------------- //
    private static string PromptForEmail(string message)
    {
        // StartPosition is Manual so the explicit Left and Top computed below take effect; the
        // catch switches it to CenterScreen when they cannot be computed.
        var form = new Form()
        {
            Text = "Sign In - CaldeTia",
            Width = 500,
            Height = 320,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            TopMost = true,
            StartPosition = FormStartPosition.Manual,
        };

        try
        {
            // Looks up the running Excel instance through COM. If none is running, or any property
            // read or cast fails, the catch falls back to centering on screen.
            var excelApp = Marshal.GetActiveObject("Excel.Application");
            if (excelApp != null)
            {
                Type excelType = excelApp.GetType();
                int excelLeft = (int)excelType.InvokeMember("Left", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);
                int excelTop = (int)excelType.InvokeMember("Top", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);
                int excelWidth = (int)excelType.InvokeMember("Width", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);
                int excelHeight = (int)excelType.InvokeMember("Height", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);

                // Centers the dialog over the host window. Example: Left 0 and Width 1200 with a
                // 500-wide form gives (1200 - 500) / 2 = 350.
                form.Left = excelLeft + (excelWidth - form.Width) / 2;
                form.Top = excelTop + (excelHeight - form.Height) / 2;
            }
            else
                form.StartPosition = FormStartPosition.CenterScreen;
        }
        catch
        {
            form.StartPosition = FormStartPosition.CenterScreen;
        }

        // Message label
        var messageLabel = new Label()
        {
            Text = message,
            Left = 20,
            Top = 20,
            Width = 440,
            Height = 50,
            Font = new Font("Segoe UI", 9.5f),
            TextAlign = ContentAlignment.TopCenter,
            AutoSize = false
        };

        // Email prompt label
        var emailLabel = new Label()
        {
            Text = "Email Address:",
            Left = 20,
            Top = messageLabel.Bottom + 15,
            Width = 400,
            Font = new Font("Segoe UI", 9f),
            AutoSize = true
        };

        var emailBox = new TextBox()
        {
            Left = 20,
            Top = emailLabel.Bottom + 10,
            Width = 440,
            Height = 35,
            Font = new Font("Segoe UI", 10f),
            BorderStyle = BorderStyle.FixedSingle
        };

        // The panel spans the full form width so the buttons can be centered: 240 is two 110-wide
        // buttons plus a 20 gap, so Cancel starts at (500 - 240) / 2 = 130 and Continue at 260.
        var buttonPanel = new Panel()
        {
            Left = 0,
            Top = emailBox.Bottom + 15,
            Width = form.Width,
            Height = 50
        };

        var cancel = new Button()
        {
            Text = "Cancel",
            Left = (form.Width - 240) / 2,
            Top = 10,
            Width = 110,
            Height = 35,
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.System
        };

        var ok = new Button()
        {
            Text = "Continue",
            Left = cancel.Right + 20,
            Top = 10,
            Width = 110,
            Height = 35,
            DialogResult = DialogResult.OK,
            FlatStyle = FlatStyle.System
        };

        // The only check is a non-empty trimmed string containing '@'; anything stricter is left
        // to the server's code request.
        Action validate = () =>
        {
            string text = emailBox.Text.Trim();
            ok.Enabled = !string.IsNullOrEmpty(text) && text.Contains("@");
        };

        emailBox.TextChanged += (s, e) => validate();
        // Continue starts disabled, because TextChanged has not fired yet for the empty box.
        ok.Enabled = false;

        buttonPanel.Controls.AddRange(new Control[] { cancel, ok });
        form.Controls.AddRange(new Control[] { messageLabel, emailLabel, emailBox, buttonPanel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // The height is recomputed from the laid-out controls, which replaces the initial 320.
        form.Height = buttonPanel.Bottom + 50;

        // Focus on email textbox when form opens
        form.Shown += (s, e) => emailBox.Focus();

        // Handle Enter key to submit if valid
        emailBox.KeyDown += (s, e) => {
            // Enter is also handled here so it submits only while the text is valid; a disabled
            // Continue cannot close the dialog.
            if (e.KeyCode == Keys.Return && ok.Enabled)
            {
                form.DialogResult = DialogResult.OK;
                form.Close();
            }
        };

        // Returns the trimmed address, or null for Cancel, Escape or closing the window, which
        // callers treat as giving up.
        return (form.ShowDialog() == DialogResult.OK) ? emailBox.Text.Trim() : null;
    }
    private static string PromptForCode(string message)
    {
        // Uses the same host-centering logic as the email prompt, with a narrower form.
        var form = new Form()
        {
            Text = "Enter Verification Code",
            Width = 440,
            Height = 300,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            TopMost = true,
            StartPosition = FormStartPosition.Manual
        };

        try
        {
            var excelApp = Marshal.GetActiveObject("Excel.Application");
            if (excelApp != null)
            {
                Type excelType = excelApp.GetType();
                int excelLeft = (int)excelType.InvokeMember("Left", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);
                int excelTop = (int)excelType.InvokeMember("Top", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);
                int excelWidth = (int)excelType.InvokeMember("Width", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);
                int excelHeight = (int)excelType.InvokeMember("Height", System.Reflection.BindingFlags.GetProperty, null, excelApp, null);

                form.Left = excelLeft + (excelWidth - form.Width) / 2;
                form.Top = excelTop + (excelHeight - form.Height) / 2;
            }
            else
                form.StartPosition = FormStartPosition.CenterScreen;
        }
        catch
        {
            form.StartPosition = FormStartPosition.CenterScreen;
        }

        // Message label
        var messageLabel = new Label()
        {
            Text = message,
            Left = 20,
            Top = 20,
            Width = 380,
            Height = 40,
            Font = new Font("Segoe UI", 9f),
            TextAlign = ContentAlignment.TopCenter,
            AutoSize = false
        };

        // Code prompt label
        var codeLabel = new Label()
        {
            Text = "Enter the 6-digit code:",
            Left = 20,
            Top = messageLabel.Bottom + 10,
            Width = 380,
            Font = new Font("Segoe UI", 9f),
            AutoSize = true,
            TextAlign = ContentAlignment.TopCenter
        };

        // Calculate position to center 6 boxes horizontally
        var boxes = new TextBox[6];
        // 6 boxes of 40 plus 5 gaps of 10 is 290, so startLeft = (440 - 290) / 2 = 75 and box i
        // sits at 75 + 50 * i, the last one spanning 325 to 365.
        int totalWidth = 6 * 40 + 5 * 10; // boxes width + gaps
        int startLeft = (form.Width - totalWidth) / 2;

        for (int i = 0; i < 6; i++)
        {
            boxes[i] = new TextBox()
            {
                Left = startLeft + i * 50,
                Top = codeLabel.Bottom + 15,
                Width = 40,
                Height = 35,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 1,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Copying the loop variable gives each handler its own index; capturing i directly
            // would leave every closure seeing 6 after the loop ends.
            int index = i; // capture for closure

            boxes[i].KeyPress += (sender, e) =>
            {
                // Only digits and Backspace get through; every other character is swallowed before
                // it reaches the box.
                if (!char.IsDigit(e.KeyChar) && e.KeyChar != (char)Keys.Back)
                {
                    e.Handled = true; // disallow nondigit
                    return;
                }

                if (char.IsDigit(e.KeyChar))
                {
                    var currentBox = (TextBox)sender;

                    // If box already has a digit, ignore new input to avoid overlap
                    if (!string.IsNullOrEmpty(currentBox.Text))
                    {
                        // With MaxLength 1, a second digit in a filled box is rejected here, so a
                        // box's content is replaced only after it is cleared.
                        e.Handled = true;
                        return;
                    }

                    // Move focus to next box after current input (if any)
                    // We don't set text manually, since typing fires KeyPress and sets the box text

                    // Move focus next after short delay to allow typing to set text
                    form.BeginInvoke((Action)(() =>
                    {
                        // BeginInvoke defers this until the key has been processed, so the typed
                        // digit is already in Text when the focus move is decided.
                        if (index < 5 && boxes[index + 1] != null)
                        {
                            // Only move focus if current box has text
                            if (!string.IsNullOrEmpty(boxes[index].Text))
                            {
                                boxes[index + 1].Focus();
                                boxes[index + 1].SelectAll();
                            }
                        }
                    }));
                }
            };

            boxes[i].KeyDown += (sender, e) =>
            {
                // Backspace on an empty box moves to the previous box and selects its digit, so
                // the next Backspace clears it.
                if (e.KeyCode == Keys.Back && string.IsNullOrEmpty(((TextBox)sender).Text) && index > 0)
                {
                    // Move back focus if backspace on empty box
                    boxes[index - 1].Focus();
                    boxes[index - 1].SelectAll();
                }
            };

            boxes[i].KeyDown += (sender, e) =>
            {
                // Handle paste event
                if (e.Control && e.KeyCode == Keys.V)
                {
                    e.Handled = true; // Block default paste

                    // The clipboard is read only for Ctrl+V, and its content decides below whether
                    // all six boxes are filled at once.
                    string clipboardText = Clipboard.GetText();

                    // Accept only all-digit clipboard text of at least 6 characters
                    if (!string.IsNullOrEmpty(clipboardText) && clipboardText.Length >= 6 && clipboardText.All(char.IsDigit))
                    {
                        // Only the first six characters are used; for example, "12345678" fills
                        // the boxes with 1 through 6 and ignores 7 and 8.
                        for (int idx = 0; idx < 6 && idx < clipboardText.Length; idx++)
                        {
                            boxes[idx].Text = clipboardText[idx].ToString();
                        }

                        // After paste, check if completed, then default to Ok
                        form.BeginInvoke((Action)(() =>
                        {
                            // Deferred so the text assignments have settled; a full paste closes
                            // the dialog as if Verify had been pressed.
                            if (boxes.All(tb => !string.IsNullOrEmpty(tb.Text)))
                            {
                                // User pasted full code - close the dialog with OK
                                form.DialogResult = DialogResult.OK;
                                form.Close();
                            }
                        }));
                    }
                }
            };

            // Add box control
            form.Controls.Add(boxes[i]);
        }

        var ok = new Button()
        {
            Text = "Verify",
            Left = (form.Width - 120) / 2,
            Top = boxes[0].Bottom + 25,
            Width = 120,
            Height = 35,
            DialogResult = DialogResult.OK,
            FlatStyle = FlatStyle.System
        };

        Action check = () =>
        {
            // Verify is enabled only when all six boxes contain a character; any box change
            // re-runs this check.
            ok.Enabled = boxes.All(tb => !string.IsNullOrEmpty(tb.Text));
        };

        foreach (var box in boxes)
            box.TextChanged += (s, e) => check();

        ok.Enabled = false;

        form.Controls.AddRange(new Control[] { messageLabel, codeLabel, ok });
        form.AcceptButton = ok;
        form.Height = ok.Bottom + 50;

        form.Shown += (s, e) => boxes[0].Focus();

        // Concatenates the six single characters in box order, or returns null when the dialog is
        // dismissed, which restarts the email prompt in the caller.
        return (form.ShowDialog() == DialogResult.OK) ? string.Join("", boxes.Select(tb => tb.Text)) : null;
    }
    private static string PromptToRemoveDevice(System.Text.Json.Nodes.JsonArray devices, int perUserLimit)
    {
        // An empty or missing list returns null at once, which the caller reports as the device
        // limit not being resolved.
        if (devices == null || devices.Count == 0) return null;

        var form = new Form() { Text = "Device Limit Exceeded", Width = 480, Height = 280 };
        var label = new Label() { Text = $"You can have {perUserLimit} active devices. Select one to deactivate:", Left = 10, Top = 10, AutoSize = true };
        var list = new ListBox() { Left = 10, Top = label.Bottom + 5, Width = 440, Height = 160 };

        foreach (var node in devices)
        {
            // AsObject throws if an element is not a JSON object; that exception propagates to the
            // caller's catch.
            var obj = node.AsObject();
            string name = obj["device_name"]?.ToString() ?? "Unknown";
            string when = obj["activated_at"]?.ToString() ?? "";
            string id = obj["device_id"]?.ToString() ?? "";
            // Missing fields fall back to "Unknown" and an empty id, so an entry can still be
            // chosen even if its id is blank.
            list.Items.Add(new DeviceItem { Id = id, Display = $"{name} (Activated: {when})" });
        }

        var ok = new Button() { Text = "Deactivate Selected", Left = 10, Top = 190, DialogResult = DialogResult.OK };
        form.Controls.Add(label); form.Controls.Add(list); form.Controls.Add(ok);
        form.AcceptButton = ok;

        // Returns the chosen device's id only if OK was pressed with a selection; closing the form
        // or pressing OK with nothing selected gives null.
        return (form.ShowDialog() == DialogResult.OK && list.SelectedItem is DeviceItem sel) ? sel.Id : null;
    }

    /// <summary>
    /// The list box displays items through ToString, so Display is what the user sees while Id is
    /// what is sent for deactivation.
    /// </summary>
    private class DeviceItem { public string Id { get; set; } public string Display { get; set; } public override string ToString() => Display; }

    /// <summary>
    /// Only shows a warning; _isActive is left to the callers, which set it themselves before or
    /// after calling this.
    /// </summary>
    private static void DisableAddIn()
    {
        MessageBox.Show("Login required. Add-in features are disabled.", "Sign In", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // --- PUBLIC GETTERS --- //
    public static string GetCurrentEmail()
    {
        // Null when no one is signed in or the stored value cannot be decrypted on this machine.
        string email = GetStoredValue("UserEmail");

        return email;
    }

    public static string GetDeviceFingerprint()
    {
        // Recomputes the same hash that is sent to the server, so it matches the id registered for
        // this device.
        return GetDeviceId();
    }

    /// <summary>
    /// A missing key or value is ignored, and any other registry error is swallowed as well.
    /// </summary>
    private static void RemoveStoredValue(string key)
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: true))
                k?.DeleteValue(key, throwOnMissingValue: false);
        }
        catch { /* ignore */ }
    }

    public static void ClearAllStoredValues()
    {
        try
        {
            // Removes the whole subkey, so the next check starts with an email prompt, a MinValue
            // timestamp and no grace period.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKeyPath, throwOnMissingSubKey: false);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Signs the user out: best-effort deregister this device from Worker,
    /// clears all local state, flips IsActive=false, and disables features.
    /// </summary>
    public static async Task SignOutAsync(IWin32Window owner = null)
    {
        // Read current local identity before clearing
        string email = GetStoredValue("UserEmail");
        // The id and email are read before local values are deleted below, since the server
        // deactivation needs both.
        string deviceId = GetDeviceId();

        // Best-effort: deactivate on server so concurrency counts update
        try
        {
            // With no stored email there is nothing to deregister, so the server call is skipped
            // and only local state is cleared.
            if (!string.IsNullOrWhiteSpace(email))
            {
                using (var client = new HttpClient())
                {
                    var body = new { email, device_id = deviceId };
                    var json = JsonSerializer.Serialize(body);

                    // The response is not checked; local sign-out proceeds whatever the server
                    // answers.
                    await client.PostAsync(
                        $"{WorkerUrl}/device/deactivate",
                        new StringContent(json, Encoding.UTF8, "application/json")
                    );
                }
            }
        }
        catch
        {
            // ignore network/server errors on sign-out
        }

        // Clear local state
        ClearAllStoredValues();
        // Cleared after the registry wipe, so a check started afterwards finds no email and
        // prompts again.
        _isActive = false;

        // Show confirmation in the host
        IWin32Window parent = owner;
        if (parent == null)
        {
            // A TopMost placeholder form serves as owner when none is given, keeping the
            // confirmation above the host window.
            var f = new Form { TopMost = true };
            parent = f; // TopMost ensures it shows on top of the host window
        }

        MessageBox.Show(
            parent,
            "You’ve been signed out from this device. Add-in features are now disabled.\n\n" +
            "Open Settings or use any feature to sign in again.",
            "Signed Out",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information
        );

        // Shows the generic disabled warning after the sign-out confirmation, so the user sees two
        // message boxes in a row.
        DisableAddIn();
    }
}
