/*
 * Runs an interactive terminal menu for a local agent service, talking to it over a Unix domain
 * socket at a fixed path. Each action sends one JSON line per connection through SendAsync and
 * reads one JSON line back. RunMenuAsync holds the latest status and options snapshot and hands it
 * to the submenus (access mode, sessions, account binding, code rotation). After each submenu
 * returns, it fetches both again. Screens are redrawn whole by Draw, and Ctrl+C only sets a shared
 * flag that every menu loop checks between key reads.
 */
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Linux;

internal static class LinuxAgentTuiCommand
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for both the
    /// request and the response JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One budget per request that covers both the socket connect and the wait for the reply line.
    /// The write is not bound by it.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Set from the Ctrl+C handler, which runs on another thread, and read by every menu loop.
    /// Volatile makes those reads see the change.
    /// </summary>
    private static volatile bool _cancelled;
    /// <summary>
    /// Must equal the number of MenuLine rows that RenderMain draws and the range of selected that
    /// the Enter branch handles (0 to 5). Arrow wrap-around depends on it.
    /// </summary>
    private const int MainItemCount = 6;
    /// <summary>
    /// Every request opens a new connection to this path. If the file is missing or access is
    /// refused, SendAsync returns null.
    /// </summary>
    private const string ControlSocketPath = "/run/zenrotec-agent/control.sock";

    /// <summary>
    /// Returns 2 when stdin or stdout is redirected, 1 when the first status request fails, and 0
    /// on any normal exit.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        if (Console.IsInputRedirected || Console.IsOutputRedirected)
        {
            await Console.Error.WriteLineAsync("Интерактивное меню требует терминал. Запустите его из SSH-сессии или консоли сервера.").ConfigureAwait(false);
            return 2;
        }

        // Some terminals refuse an encoding change. The menu still runs with the default encoding,
        // only the box and arrow glyphs may look wrong.
        try { Console.OutputEncoding = Encoding.UTF8; } catch (IOException) { }
        // Setting Cancel keeps the process alive so the finally block can restore the terminal.
        // The loops see the flag only after their current ReadKey or delay returns.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; _cancelled = true; };
        try
        {
            return await RunMenuAsync().ConfigureAwait(false);
        }
        finally
        {
            // Prompts leave the cursor hidden and highlighted rows use colour escapes, so both are
            // put back before the shell regains the terminal.
            Console.CursorVisible = true;
            Console.ResetColor();
            Console.WriteLine();
        }
    }

    /// <summary>
    /// The status snapshot is never null inside the loop. Later failed fetches fall back to the
    /// previous value through the ?? assignments.
    /// </summary>
    private static async Task<int> RunMenuAsync()
    {
        var status = await GetStatusAsync().ConfigureAwait(false);
        if (status is null)
        {
            RenderFailure();
            return 1;
        }
        // Options may stay null. RenderMain then treats the device as not terminal-only.
        var options = await GetOptionsAsync().ConfigureAwait(false);

        var selected = 0;
        while (!_cancelled)
        {
            RenderMain(status, options, selected);

            // Пока висит новый одноразовый PIN, обновляем экран, чтобы код не устаревал.
            var shownPin = status.Status.IsScreenViewPinAvailable ? status.Status.CurrentScreenViewPin : "";
            // The PIN is polled at most every 5 seconds, while key presses are checked every 100
            // ms.
            var nextPinCheck = DateTime.UtcNow.AddSeconds(5);
            ConsoleKeyInfo? pressed = null;
            while (!_cancelled && pressed is null)
            {
                if (Console.KeyAvailable)
                {
                    pressed = Console.ReadKey(true);
                    break;
                }

                // With no PIN shown, or before the next poll is due, the loop only sleeps. A
                // pending key is therefore picked up within about 100 ms.
                if (!status.Status.IsScreenViewPinAvailable || DateTime.UtcNow < nextPinCheck)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                    continue;
                }

                nextPinCheck = DateTime.UtcNow.AddSeconds(5);
                // SendAsync is used here, not GetStatusAsync, so a failed poll leaves the menu on
                // screen instead of drawing the failure page. The old status is kept.
                var refreshed = await SendAsync(new AgentControlRequest { Command = "get_status" }).ConfigureAwait(false);
                if (refreshed is { Ok: true, Status: not null })
                {
                    status = refreshed;
                    var currentPin = status.Status.IsScreenViewPinAvailable ? status.Status.CurrentScreenViewPin : "";
                    // Redraw only when the PIN text changes, e.g. an expired PIN replaced by a new
                    // one, or a PIN that became unavailable (shown as empty). Otherwise the screen
                    // does not flicker every 5 s.
                    if (!string.Equals(currentPin, shownPin, StringComparison.Ordinal))
                    {
                        shownPin = currentPin;
                        RenderMain(status, options, selected);
                    }
                }
            }
            // No key means the flag was set, so the menu ends with code 0.
            if (!pressed.HasValue) break;
            var key = pressed.Value;
            switch (key.Key)
            {
                // Adding MainItemCount - 1 instead of subtracting 1 keeps the value non-negative.
                // From 0 this gives (0+5)%6 = 5, so it wraps to "Выход".
                case ConsoleKey.UpArrow: selected = (selected + MainItemCount - 1) % MainItemCount; break;
                case ConsoleKey.DownArrow: selected = (selected + 1) % MainItemCount; break;
                case ConsoleKey.Escape:
                case ConsoleKey.Q:
                    return 0;
                case ConsoleKey.D0:
                case ConsoleKey.NumPad0:
                    return 0;
                case ConsoleKey.D1:
                case ConsoleKey.NumPad1:
                    await RotateCodeAsync().ConfigureAwait(false);
                    var afterRotate = await GetStatusAsync().ConfigureAwait(false);
                    status = afterRotate ?? status;
                    break;
                case ConsoleKey.D2:
                case ConsoleKey.NumPad2:
                    await ChooseAuthModeAsync(status).ConfigureAwait(false);
                    var afterAuth = await GetStatusAsync().ConfigureAwait(false);
                    status = afterAuth ?? status;
                    var refreshedOptions = await GetOptionsAsync().ConfigureAwait(false);
                    options = refreshedOptions ?? options;
                    break;
                case ConsoleKey.D3:
                case ConsoleKey.NumPad3:
                    await SessionsMenuAsync(status).ConfigureAwait(false);
                    var afterSessions = await GetStatusAsync().ConfigureAwait(false);
                    status = afterSessions ?? status;
                    break;
                case ConsoleKey.D4:
                case ConsoleKey.NumPad4:
                    await BindingMenuAsync(status).ConfigureAwait(false);
                    var afterBinding = await GetStatusAsync().ConfigureAwait(false);
                    status = afterBinding ?? status;
                    break;
                case ConsoleKey.D5:
                case ConsoleKey.R:
                case ConsoleKey.NumPad5:
                    // Key 5 or R re-fetches both snapshots without opening any submenu.
                    var reloaded = await GetStatusAsync().ConfigureAwait(false);
                    status = reloaded ?? status;
                    var refreshed = await GetOptionsAsync().ConfigureAwait(false);
                    options = refreshed ?? options;
                    break;
                case ConsoleKey.Enter:
                    // Enter runs the highlighted row: 0 to 3 open the matching action, 4 falls
                    // through to the refresh below, and 5 ("Выход") returns 0.
                    if (selected == 0) await RotateCodeAsync().ConfigureAwait(false);
                    else if (selected == 1) await ChooseAuthModeAsync(status).ConfigureAwait(false);
                    else if (selected == 2) await SessionsMenuAsync(status).ConfigureAwait(false);
                    else if (selected == 3) await BindingMenuAsync(status).ConfigureAwait(false);
                    else if (selected != 4) return 0;
                    var afterAction = await GetStatusAsync().ConfigureAwait(false);
                    status = afterAction ?? status;
                    var latestOptions = await GetOptionsAsync().ConfigureAwait(false);
                    options = latestOptions ?? options;
                    break;
            }
        }
        return 0;
    }

    /// <summary>
    /// Expects a response whose Status is non-null, which GetStatusAsync guarantees. Draws the
    /// header, the connection code, an optional PIN with its local expiry time, the access mode and
    /// the six menu rows.
    /// </summary>
    private static void RenderMain(AgentControlResponse response, AgentOptions? options, int selected)
    {
        var s = response.Status!;
        var policy = s.ScreenViewSecurityPolicy;
        var terminalOnly = options?.LinuxTerminalOnly ?? false;
        var lines = new List<string>
        {
            "",
            "  ZenroTec Agent · " + HostName(),
            "  " + new string('─', 62),
            "  " + (s.IsConnected ? "Relay: подключено" : "Relay: НЕТ ПОДКЛЮЧЕНИЯ"),
            "  " + (s.IsBoundToAccount ? "Аккаунт: привязан" + (string.IsNullOrWhiteSpace(s.BoundAccountPlan) ? "" : " · тариф " + s.BoundAccountPlan) : "Аккаунт: не привязан"),
            "",
            "  Код подключения:  " + (string.IsNullOrWhiteSpace(s.ScreenAccessCode) ? "—" : FormatCode(s.ScreenAccessCode)),
        };
        // The PIN line appears only when the status marks it available and the text is not blank.
        // The expiry suffix is added only when an expiry time is present.
        if (s.IsScreenViewPinAvailable && !string.IsNullOrWhiteSpace(s.CurrentScreenViewPin))
        {
            lines.Add("  PIN-код:          " + s.CurrentScreenViewPin + (s.CurrentScreenViewPinExpiresUtc is { } until ? "  (до " + until.ToLocalTime().ToString("HH:mm") + ")" : ""));
        }
        lines.Add("  Режим доступа:    " + DescribeFlags(policy.RequiredFlags));
        if (terminalOnly)
            lines.Add("  Устройство без графического рабочего стола: доступ открывает консоль.");
        var sessionCount = s.ActiveSessions.Count;
        lines.Add("");
        lines.Add(MenuLine(selected == 0, "1", "Новый код подключения", ""));
        lines.Add(MenuLine(selected == 1, "2", "Режим доступа", DescribeFlags(policy.RequiredFlags)));
        // Zero sessions is shown as "нет" instead of "0".
        lines.Add(MenuLine(selected == 2, "3", "Активные подключения", sessionCount == 0 ? "нет" : sessionCount.ToString()));
        lines.Add(MenuLine(selected == 3, "4", "Привязка к аккаунту", s.IsBoundToAccount ? "привязан" : "нет"));
        lines.Add(MenuLine(selected == 4, "5", "Обновить", ""));
        lines.Add(MenuLine(selected == 5, "0", "Выход", ""));
        lines.Add("");
        lines.Add("  ↑ ↓ — выбор, Enter — открыть, 1-5 — быстрый переход, q — выход");
        lines.Add("");
        Draw(lines);
    }

    /// <summary>
    /// Pads the hint to column 46 with at least one space. For example "  ▸ 2. Режим доступа" is 20
    /// characters, so 26 spaces follow before the hint. The active row is wrapped in ANSI
    /// reverse-video on and reset codes.
    /// </summary>
    private static string MenuLine(bool active, string key, string title, string hint)
    {
        var marker = active ? "▸" : " ";
        var body = $"  {marker} {key}. {title}";
        if (!string.IsNullOrEmpty(hint)) body = body + new string(' ', Math.Max(1, 46 - body.Length)) + hint;
        if (!active) return body;
        return "\x1b[7m" + body + "\x1b[0m";
    }

    /// <summary>
    /// Shows the six access modes and applies the chosen one through ApplyModeAsync. "Комбинация"
    /// carries the -1 sentinel and opens ChooseCombinedAsync instead of mapping to one flag. Escape
    /// or Q returns without changes.
    /// </summary>
    private static async Task ChooseAuthModeAsync(AgentControlResponse response)
    {
        var s = response.Status!;
        var current = s.ScreenViewSecurityPolicy;
        var items = new List<(string Title, string Hint, int Flags)>
        {
            ("Код подключения", "вход по коду с устройства", 0),
            ("Пароль", "пароль, заданный здесь", (int)ScreenViewSecurityFactors.Password),
            ("PIN-код", "одноразовый код с консоли", (int)ScreenViewSecurityFactors.PinCode),
            ("Подтверждение на устройстве", "нужно нажать «Разрешить»", (int)ScreenViewSecurityFactors.AgentApproval),
            ("Только мой аккаунт", "вход для указанных email", (int)ScreenViewSecurityFactors.PortalUser),
            ("Комбинация", "несколько условий сразу", -1),
        };
        var selected = 0;
        while (!_cancelled)
        {
            var lines = new List<string>
            {
                "",
                "  Режим доступа",
                "  " + new string('─', 62),
                "  Сейчас: " + DescribeFlags(current.RequiredFlags),
                "",
            };
            for (var i = 0; i < items.Count; i++)
            {
                // Only an exact match gets the check mark, and the combination row (-1) never
                // does. Flags 0 is checked when no factors are required.
                var checkedNow = current.RequiredFlags == items[i].Flags && items[i].Flags >= 0;
                var marker = i == selected ? "▸" : " ";
                var body = $"  {marker} {i + 1}. {items[i].Title}";
                body = body + new string(' ', Math.Max(1, 40 - body.Length)) + items[i].Hint;
                if (checkedNow) body += "  ✓";
                lines.Add(i == selected ? "\x1b[7m" + body + "\x1b[0m" : body);
            }
            lines.Add("");
            lines.Add("  ↑ ↓ — выбор, Enter — применить, Esc — назад");
            lines.Add("");
            Draw(lines);
            var key = Console.ReadKey(true);
            if (key.Key is ConsoleKey.Escape or ConsoleKey.Q) return;
            if (key.Key == ConsoleKey.UpArrow) { selected = (selected + items.Count - 1) % items.Count; continue; }
            if (key.Key == ConsoleKey.DownArrow) { selected = (selected + 1) % items.Count; continue; }
            // A digit both selects and applies at once, since it falls through to the apply step.
            // D7 to D9 give indexes 6 to 8, which are past the six items and are ignored.
            if (key.Key >= ConsoleKey.D1 && key.Key <= ConsoleKey.D9)
            {
                var index = key.Key - ConsoleKey.D1;
                if (index >= items.Count) continue;
                selected = index;
            }
            else if (key.Key != ConsoleKey.Enter) continue;
            if (selected >= items.Count) continue;
            var (_, _, flags) = items[selected];
            if (flags < 0)
            {
                var combined = await ChooseCombinedAsync(current).ConfigureAwait(false);
                // Backing out of the combination screen returns here to the mode list instead of
                // leaving the menu.
                if (combined is null) continue;
                flags = combined.Value;
            }
            await ApplyModeAsync(response, flags, current).ConfigureAwait(false);
            return;
        }
    }

    /// <summary>
    /// Starts from the current required flags. Space toggles one bit with XOR, e.g.
    /// Password|PinCode with Space on "PIN-код" leaves only Password. Enter returns the set, and an
    /// empty set is refused with a message. Escape, Q or cancellation give null.
    /// </summary>
    private static async Task<int?> ChooseCombinedAsync(ScreenViewSecurityPolicy current)
    {
        var factors = new List<(string Name, string Title, int Bit)>
        {
            ("password", "Пароль", (int)ScreenViewSecurityFactors.Password),
            ("approval", "Подтверждение на устройстве", (int)ScreenViewSecurityFactors.AgentApproval),
            ("portal", "Только мой аккаунт", (int)ScreenViewSecurityFactors.PortalUser),
            ("pin", "PIN-код", (int)ScreenViewSecurityFactors.PinCode),
        };
        var checkedFlags = current.RequiredFlags;
        var selected = 0;
        while (!_cancelled)
        {
            var lines = new List<string>
            {
                "",
                "  Комбинация условий",
                "  " + new string('─', 62),
                "  Space — включить или выключить, Enter — сохранить, Esc — назад",
                "",
            };
            for (var i = 0; i < factors.Count; i++)
            {
                var on = (checkedFlags & factors[i].Bit) != 0;
                var marker = i == selected ? "▸" : " ";
                var body = $"  {marker} [{(on ? "x" : " ")}] {factors[i].Title}";
                lines.Add(i == selected ? "\x1b[7m" + body + "\x1b[0m" : body);
            }
            lines.Add("");
            Draw(lines);
            var key = Console.ReadKey(true);
            if (key.Key is ConsoleKey.Escape or ConsoleKey.Q) return null;
            if (key.Key == ConsoleKey.UpArrow) { selected = (selected + factors.Count - 1) % factors.Count; continue; }
            if (key.Key == ConsoleKey.DownArrow) { selected = (selected + 1) % factors.Count; continue; }
            if (key.Key == ConsoleKey.Spacebar) { checkedFlags ^= factors[selected].Bit; continue; }
            if (key.Key != ConsoleKey.Enter) continue;
            if (checkedFlags == 0)
            {
                await ShowMessageAsync("Выберите хотя бы одно условие.").ConfigureAwait(false);
                continue;
            }
            return checkedFlags;
        }
        return null;
    }

    /// <summary>
    /// Asks only for the settings the chosen flags need, then sends one save_public_settings
    /// request. On success it also sends refresh_screen_view_security, whose reply is not checked,
    /// and reports the new mode.
    /// </summary>
    private static async Task ApplyModeAsync(AgentControlResponse statusResponse, int flags, ScreenViewSecurityPolicy current)
    {
        var s = statusResponse.Status!;
        var password = "";
        var allowedUsers = current.AllowedPortalUsersRaw;
        // A stored timeout of zero or less is shown and sent as 60 seconds.
        var timeoutSeconds = current.ApprovalTimeoutSeconds <= 0 ? 60 : current.ApprovalTimeoutSeconds;
        if ((flags & (int)ScreenViewSecurityFactors.Password) != 0)
        {
            // The prompt wording depends on whether a hash is already stored. Pressing Enter at
            // once sends an empty NewPassword, as does Escape.
            var label = string.IsNullOrWhiteSpace(current.PasswordHash)
                ? "  Новый пароль доступа: "
                : "  Новый пароль доступа (Enter — оставить текущий): ";
            password = PromptSecret(label);
        }
        if ((flags & (int)ScreenViewSecurityFactors.PortalUser) != 0)
        {
            // The stored list is newline-separated but edited as a comma list. An empty answer
            // keeps the current value because PromptLine returns initial.
            allowedUsers = PromptLine("  Разрешённые email через запятую: ", allowedUsers.Replace('\n', ','));
        }
        else
        {
            // Modes without the account factor send an empty list, which clears the stored emails.
            allowedUsers = "";
        }
        if ((flags & (int)ScreenViewSecurityFactors.AgentApproval) != 0)
        {
            var raw = PromptLine("  Таймаут подтверждения, секунд (10-600): ", timeoutSeconds.ToString());
            // Out-of-range input is clamped, e.g. 5 becomes 10 and 900 becomes 600. Text that is
            // not a number keeps the previous timeout.
            if (int.TryParse(raw, out var parsed)) timeoutSeconds = Math.Clamp(parsed, 10, 600);
        }
        var request = new AgentControlRequest
        {
            Command = "save_public_settings",
            PublicSettings = new AgentPublicSettingsUpdate
            {
                // Текущие значения: смена режима доступа не сбрасывает заданные интервалы.
                ReconnectMinMs = s.ReconnectMinMs,
                ReconnectMaxMs = s.ReconnectMaxMs,
                RequiredFlags = flags,
                ApprovalTimeoutSeconds = timeoutSeconds,
                AllowedPortalUsersRaw = allowedUsers,
                NewPassword = password,
            },
        };
        var response = await SendAsync(request).ConfigureAwait(false);
        // On failure the refresh request is skipped and the previous mode stays in effect on the
        // service side as far as this menu knows.
        if (response is null || !response.Ok)
        {
            await ShowMessageAsync("Не удалось сохранить: " + DescribeError(response)).ConfigureAwait(false);
            return;
        }
        await SendAsync(new AgentControlRequest { Command = "refresh_screen_view_security" }).ConfigureAwait(false);
        await ShowMessageAsync("Сохранено. Режим доступа: " + DescribeFlags(flags)).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the service for a new connection code and shows it from the reply's status when
    /// present, otherwise a generic confirmation.
    /// </summary>
    private static async Task RotateCodeAsync()
    {
        var response = await SendAsync(new AgentControlRequest { Command = "rotate_screen_access_code" }).ConfigureAwait(false);
        if (response is null || !response.Ok)
        {
            await ShowMessageAsync("Не удалось создать код: " + DescribeError(response)).ConfigureAwait(false);
            return;
        }
        var code = response.Status?.ScreenAccessCode;
        await ShowMessageAsync(string.IsNullOrWhiteSpace(code) ? "Код обновлён." : "Новый код подключения: " + FormatCode(code)).ConfigureAwait(false);
    }

    /// <summary>
    /// Works on the session list captured in the passed snapshot. It is not refreshed while this
    /// screen is open. An empty list returns early, which also keeps the modulo below from dividing
    /// by zero.
    /// </summary>
    private static async Task SessionsMenuAsync(AgentControlResponse response)
    {
        var s = response.Status!;
        if (s.ActiveSessions.Count == 0)
        {
            await ShowMessageAsync("Активных подключений нет.").ConfigureAwait(false);
            return;
        }
        var selected = 0;
        while (!_cancelled)
        {
            var lines = new List<string>
            {
                "",
                "  Активные подключения",
                "  " + new string('─', 62),
                "",
            };
            for (var i = 0; i < s.ActiveSessions.Count; i++)
            {
                var session = s.ActiveSessions[i];
                var marker = i == selected ? "▸" : " ";
                var body = $"  {marker} {session.RemoteUserName}@{session.RemoteMachineName} · с {session.OpenedUtc.ToLocalTime():HH:mm}";
                lines.Add(i == selected ? "\x1b[7m" + body + "\x1b[0m" : body);
            }
            lines.Add("");
            lines.Add("  Enter — отключить, Esc — назад");
            lines.Add("");
            Draw(lines);
            var key = Console.ReadKey(true);
            if (key.Key is ConsoleKey.Escape or ConsoleKey.Q) return;
            if (key.Key == ConsoleKey.UpArrow) selected = (selected + s.ActiveSessions.Count - 1) % s.ActiveSessions.Count;
            else if (key.Key == ConsoleKey.DownArrow) selected = (selected + 1) % s.ActiveSessions.Count;
            else if (key.Key == ConsoleKey.Enter)
            {
                var session = s.ActiveSessions[selected];
                // Declining the prompt stays in the list. A confirmed kick always leaves the menu,
                // whatever the result.
                if (PromptConfirm($"  Отключить {session.RemoteUserName}@{session.RemoteMachineName}? (y/n) "))
                {
                    // SessionId goes over the wire as its string form.
                    var kick = await SendAsync(new AgentControlRequest { Command = "kick_session", SessionId = session.SessionId.ToString() }).ConfigureAwait(false);
                    await ShowMessageAsync(kick is { Ok: true } ? "Подключение закрыто." : "Не удалось: " + DescribeError(kick)).ConfigureAwait(false);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// A bound device is offered unbinding only. An unbound one is offered mTLS enrollment first;
    /// declining that falls back to binding with a one-time code.
    /// </summary>
    private static async Task BindingMenuAsync(AgentControlResponse response)
    {
        var s = response.Status!;
        if (s.IsBoundToAccount)
        {
            if (!PromptConfirm("  Отвязать устройство от аккаунта? (y/n) ")) return;
            var unbind = await SendAsync(new AgentControlRequest { Command = "unbind_account" }).ConfigureAwait(false);
            await ShowMessageAsync(unbind is { Ok: true } ? "Устройство отвязано." : "Не удалось: " + DescribeError(unbind)).ConfigureAwait(false);
            return;
        }
        if (PromptConfirm("  Выполнить enrollment устройства для mTLS? (y/n) "))
        {
            // Enrollment takes two enroll_device requests. The first has no identifiers and starts
            // a request. The second carries the request ID and approval code the user types in.
            var start = await SendAsync(new AgentControlRequest { Command = "enroll_device" }).ConfigureAwait(false);
            if (start is null || !start.Ok)
            {
                await ShowMessageAsync("Не удалось начать enrollment: " + DescribeError(start)).ConfigureAwait(false);
                return;
            }
            await ShowMessageAsync(start.Message ?? "Запрос enrollment создан. Одобрите устройство в личном кабинете.").ConfigureAwait(false);
            var requestId = PromptLine("  ID запроса enrollment: ", "");
            var approvalCode = PromptLine("  Код одобрения: ", "");
            // If either value is blank, the second step is not sent and the menu just returns.
            if (!string.IsNullOrWhiteSpace(requestId) && !string.IsNullOrWhiteSpace(approvalCode))
            {
                var complete = await SendAsync(new AgentControlRequest
                {
                    Command = "enroll_device",
                    EnrollmentRequestId = requestId.Trim(),
                    EnrollmentApprovalCode = approvalCode.Trim(),
                }).ConfigureAwait(false);
                await ShowMessageAsync(complete is { Ok: true }
                    ? complete.Message ?? "Сертификат установлен. Перезапустите агент."
                    : "Не удалось завершить enrollment: " + DescribeError(complete)).ConfigureAwait(false);
            }
            return;
        }
        var code = PromptLine("  Одноразовый код из личного кабинета: ", "");
        // A blank code cancels binding without contacting the service.
        if (string.IsNullOrWhiteSpace(code)) return;
        var bind = await SendAsync(new AgentControlRequest { Command = "bind_account", BindCode = code.Trim() }).ConfigureAwait(false);
        await ShowMessageAsync(bind is { Ok: true } ? "Устройство привязано к аккаунту." : "Не удалось: " + DescribeError(bind)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null and draws the failure screen when there is no reply, Ok is false, or Status is
    /// missing. Every non-null result therefore has a Status.
    /// </summary>
    private static async Task<AgentControlResponse?> GetStatusAsync()
    {
        var response = await SendAsync(new AgentControlRequest { Command = "get_status" }).ConfigureAwait(false);
        if (response is null || !response.Ok || response.Status is null)
        {
            RenderFailure();
            return null;
        }
        return response;
    }

    /// <summary>
    /// Unlike GetStatusAsync, a failure here draws nothing. Callers keep their previous options.
    /// </summary>
    private static async Task<AgentOptions?> GetOptionsAsync()
    {
        var response = await SendAsync(new AgentControlRequest { Command = "get_options" }).ConfigureAwait(false);
        return response is { Ok: true } ? response.Options : null;
    }

    /// <summary>
    /// Opens a fresh stream connection, writes the request as one UTF-8 JSON line without a BOM and
    /// reads one reply line. Connection, I/O, timeout and permission errors become null, as does an
    /// empty reply.
    /// </summary>
    private static async Task<AgentControlResponse?> SendAsync(AgentControlRequest request)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            using var timeout = new CancellationTokenSource(RequestTimeout);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(ControlSocketPath), timeout.Token).ConfigureAwait(false);
            // ownsSocket is false because the socket has its own using. Disposal runs in reverse
            // order, so the reader and writer close before the socket.
            await using var stream = new NetworkStream(socket, ownsSocket: false);
            // AutoFlush sends the line right away. Without it the service would never see the
            // request before the read.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions)).ConfigureAwait(false);
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            // The read honours the same token as the connect, so a silent service gives up after
            // RequestTimeout in total.
            var json = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<AgentControlResponse>(json, JsonOptions);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shown when the status request fails. It replaces whatever screen was drawn before.
    /// </summary>
    private static void RenderFailure()
    {
        Draw(new List<string>
        {
            "",
            "  Не удалось связаться со службой ZenroTec Agent.",
            "",
            "  Проверьте, что служба запущена:   systemctl status zenrotec-agent",
            "  Меню требует права root:          sudo zenrotec-agent-console",
            "",
        });
    }

    /// <summary>
    /// Blocks until any key. The awaited completed task only keeps the async signature callers
    /// await.
    /// </summary>
    private static async Task ShowMessageAsync(string message)
    {
        Draw(new List<string> { "", "  " + message, "", "  Нажмите любую клавишу…" });
        Console.ReadKey(true);
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the label with the current value and reads a line. An empty line returns initial, so
    /// pressing Enter keeps the existing value.
    /// </summary>
    private static string PromptLine(string label, string initial)
    {
        Draw(new List<string> { "", label + initial });
        Console.Write(initial);
        Console.CursorVisible = true;
        try
        {
            var line = Console.ReadLine();
            return string.IsNullOrEmpty(line) ? initial : line;
        }
        finally { Console.CursorVisible = false; }
    }

    /// <summary>
    /// Reads keys without echo and prints '*' for each printable character. Backspace removes the
    /// last character and erases one star with "\b \b". Escape discards everything and returns an
    /// empty string, and control characters are ignored.
    /// </summary>
    private static string PromptSecret(string label)
    {
        Draw(new List<string> { "", label });
        Console.CursorVisible = true;
        var buffer = new StringBuilder();
        try
        {
            while (true)
            {
                var key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter) break;
                if (key.Key == ConsoleKey.Escape) { buffer.Clear(); break; }
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (buffer.Length > 0) { buffer.Length--; Console.Write("\b \b"); }
                    continue;
                }
                if (char.IsControl(key.KeyChar)) continue;
                buffer.Append(key.KeyChar);
                Console.Write('*');
            }
        }
        finally { Console.CursorVisible = false; }
        Console.WriteLine();
        return buffer.ToString();
    }

    /// <summary>
    /// A single key press with no Enter. Only the Y and D keys confirm, and every other key,
    /// including Escape, declines.
    /// </summary>
    private static bool PromptConfirm(string label)
    {
        Draw(new List<string> { "", label });
        var key = Console.ReadKey(true);
        return key.Key is ConsoleKey.Y or ConsoleKey.D;
    }

    /// <summary>
    /// Clears the screen and cuts each line to the usable width. The default is 78, or the window
    /// width minus one capped at 96 when the window is wider than 20, e.g. 80 columns gives 79 and
    /// 120 columns gives 96.
    /// </summary>
    private static void Draw(List<string> lines)
    {
        try { Console.Clear(); } catch (IOException) { }
        var width = 78;
        try { if (Console.WindowWidth > 20) width = Math.Min(Console.WindowWidth - 1, 96); }
        catch (IOException) { }
        foreach (var line in lines)
        {
            Console.WriteLine(line.Length > width ? line[..width] : line);
        }
    }

    /// <summary>
    /// Lists factors in a fixed order joined with " + ", e.g. Password|PinCode gives "пароль +
    /// PIN-код". Zero, or only bits outside these four, falls back to "код подключения".
    /// </summary>
    private static string DescribeFlags(int flags)
    {
        var parts = new List<string>();
        var available = (ScreenViewSecurityFactors)flags;
        if (available == ScreenViewSecurityFactors.None) return "код подключения";
        if (available.HasFlag(ScreenViewSecurityFactors.Password)) parts.Add("пароль");
        if (available.HasFlag(ScreenViewSecurityFactors.AgentApproval)) parts.Add("подтверждение");
        if (available.HasFlag(ScreenViewSecurityFactors.PortalUser)) parts.Add("только аккаунт");
        if (available.HasFlag(ScreenViewSecurityFactors.PinCode)) parts.Add("PIN-код");
        return parts.Count == 0 ? "код подключения" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Null means no reply at all. A reply with a blank message gets a generic text.
    /// </summary>
    private static string DescribeError(AgentControlResponse? response)
        => response is null ? "служба не отвечает" : string.IsNullOrWhiteSpace(response.Message) ? "неизвестная ошибка" : response.Message;

    /// <summary>
    /// Only an eight-digit code is split in half, e.g. "12345678" becomes "1234 5678". Anything
    /// else is shown unchanged.
    /// </summary>
    private static string FormatCode(string code)
        => code.Length == 8 && code.All(char.IsDigit) ? code[..4] + " " + code[4..] : code;

    /// <summary>
    /// Falls back to "linux" when the machine name cannot be read.
    /// </summary>
    private static string HostName()
    {
        try { return Environment.MachineName; }
        catch (InvalidOperationException) { return "linux"; }
    }
}
