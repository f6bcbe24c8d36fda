/*
 * Runs a first-run setup wizard as a fixed-size dialog whose whole interface is one HTML page
 * shown in a WebView2 control. The constructor builds the window, takes a snapshot of the local
 * accounts and of whether the current user has a password, then starts WebView2 setup, which ends
 * by rendering BuildHtml() from that snapshot. The snapshot must be filled before the page is
 * built, because the page is rendered only once. The page script moves between its create-child,
 * password and done sections on its own. It talks to the form only through JSON strings: it sends
 * objects with an action field, OnWebMessage runs the matching account or settings call, and Post
 * sends back results that the script routes by their type field. The close action ends the dialog
 * with OK, while a failed WebView2 setup ends it with Abort.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MilaTra
{
    /// <summary>
    /// First-run wizard. Hosted in a WebView2 control; the visual content
    /// is an HTML page built in BuildHtml(). The HTML is static — all
    /// state the wizard mounts on is computed BEFORE we paint, and JS⇄C#
    /// communication goes through window.chrome.webview.postMessage.
    /// </summary>
    public class OnboardingForm : Form
    {
        /// <summary>
        /// One shared logger for the class; every failure in this form is logged through it rather
        /// than thrown to the caller.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Opens the wizard. With <paramref name="forceCreateChildPage"/> set,
        /// the wizard goes straight to the "add a child account" page and
        /// closes once the user continues; otherwise it starts at the earliest
        /// unmet step of the first-run flow.
        /// </summary>
        public OnboardingForm(bool forceCreateChildPage = false)
        {
            // Stored first because ComputeStateFromMachine logs it and BuildHtml uses it to pick
            // the first page and to hide the step counter.
            _forceCreateChild = forceCreateChildPage;
            // Must run before InitWebViewAsync, which dereferences the _webView created here.
            InitializeBaseWindow();
            // Fills the snapshot fields synchronously, so they are set before BuildHtml reads them
            // at the end of the asynchronous WebView2 setup.
            ComputeStateFromMachine();
            // The returned task is not awaited, so the constructor returns while WebView2 is still
            // starting. Setup failures are handled inside InitWebViewAsync's own catch, not by the
            // caller.
            InitWebViewAsync();
        }

        /// <summary>
        /// Created in InitializeBaseWindow; its CoreWebView2 stays null until
        /// EnsureCoreWebView2Async completes, which is why Post reaches it through
        /// null-conditionals.
        /// </summary>
        private WebView2 _webView;

        // Snapshot of account state, captured before WebView2 paints the
        // first page. BuildHtml() reads it.
        private List<LocalUserAccountInfo> _accounts;
        /// <summary>
        /// True when no account is non-admin. It sends the first-run flow to the create page and
        /// counts as one step in totalSteps.
        /// </summary>
        private bool _needsCreateChild;
        /// <summary>
        /// True when the current user can sign in without a password. It adds the password step and
        /// decides where Continue goes after a child is created.
        /// </summary>
        private bool _currentUserNoPassword;
        /// <summary>
        /// Fixed for the life of the form. When set, it overrides both snapshot flags in BuildHtml
        /// and makes Continue on the create page close the dialog.
        /// </summary>
        private readonly bool _forceCreateChild;

        // ───────────────────────────────────────────────────────────────────
        // Boilerplate window setup
        // ───────────────────────────────────────────────────────────────────

        private void InitializeBaseWindow()
        {
            // The title bar text is the only visible chrome; the page supplies its own brand bar
            // and step indicator.
            Text = "Welcome to eltaBex";
            // Opening size the HTML layout is built for; the page hides both scrollbars, so
            // content must fit inside it.
            Size = new System.Drawing.Size(720, 800);
            MinimumSize = new System.Drawing.Size(680, 760);
            StartPosition = FormStartPosition.CenterScreen;
            // A fixed border, with the maximize and minimize buttons removed below, keeps the
            // window at the size the no-scroll layout expects.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = System.Drawing.Color.White;
            Font = new System.Drawing.Font("Segoe UI", 10F);
            ShowIcon = false;

            // DefaultBackgroundColor is what WebView2 paints before the page renders, so white
            // matches the page and avoids a colour flash. AllowExternalDrop is off so files
            // dropped onto the control are not opened in it.
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                AllowExternalDrop = false,
                DefaultBackgroundColor = System.Drawing.Color.White,
            };
            // Docked to fill, so the HTML page takes the whole client area.
            Controls.Add(_webView);
        }

        private void ComputeStateFromMachine()
        {
            // Enumeration failures are swallowed so the wizard still opens.
            try
            {
                // The result is kept for BuildHtml, which uses it for the intro text and the
                // current user's display name.
                _accounts = LocalAccountInspector.EnumerateRealUsers();
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the stack trace.
                Logger.Error($"Onboarding: account enumeration failed: {ex.Message}");
                // An empty list keeps the counts below valid. It also drives the flow: children
                // becomes 0, so the create page is shown, and since Count is 0 rather than 1, the
                // intro reads "(0 administrators found)".
                _accounts = new List<LocalUserAccountInfo>();
            }

            // Computed here only for the log line; BuildHtml counts admins again from the same
            // list.
            int admins  = _accounts.Count(a =>  a.IsAdmin);
            // Every account that is not an admin is counted as a child.
            int children = _accounts.Count(a => !a.IsAdmin);

            // Example: two admins and one non-admin give children = 1, so this is false and the
            // create step is skipped in the first-run flow.
            _needsCreateChild = children == 0;
            // This call sits outside the try above, so any exception it throws propagates out of
            // the constructor.
            _currentUserNoPassword = !LocalAccountInspector.CurrentUserRequiresPassword();

            // Records every input that decides the first page and step count, so a wrong starting
            // page can be traced from the log.
            Logger.Info($"Onboarding state: accounts={_accounts.Count}, admins={admins}, " +
                       $"children={children}, needsCreateChild={_needsCreateChild}, " +
                       $"currentNoPassword={_currentUserNoPassword}, force={_forceCreateChild}");
        }

        // ───────────────────────────────────────────────────────────────────
        // WebView2 lifecycle
        // ───────────────────────────────────────────────────────────────────

        private async Task InitWebViewAsync()
        {
            // One try covers every setup step, so a failure anywhere ends in the same error dialog
            // and Abort result.
            try
            {
                // Each form gets its own user-data folder under the temp path. Its suffix is the
                // first 8 of the 32 hex digits that the GUID "N" format produces.
                var udf = Path.Combine(
                    Path.GetTempPath(), "eltabex-onboarding-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // WebView2 is given this folder explicitly, so it is created up front;
                // CreateDirectory does nothing if it already exists.
                Directory.CreateDirectory(udf);

                // The environment is bound to the per-form folder, so browser profile data is kept
                // out of the application directory.
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: udf);
                // Until this completes, CoreWebView2 is null and the settings, handler and mapping
                // below cannot be applied.
                await _webView.EnsureCoreWebView2Async(env);

                // Turns off developer tools, the right-click menu, browser shortcut keys, the
                // built-in error page and the status bar, so the page acts as a fixed dialog and
                // not a browser.
                var s = _webView.CoreWebView2.Settings;
                s.AreDevToolsEnabled = false;
                s.AreDefaultContextMenusEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false;
                s.IsBuiltInErrorPageEnabled = false;
                s.IsStatusBarEnabled = false;

                // Subscribed before navigation, so no message the page posts during its first run
                // is missed.
                _webView.CoreWebView2.WebMessageReceived += OnWebMessage;

                // Let the HTML reference assets from the manager's
                // installed directory (e.g. rocks.png) via a virtual host.
                var assetsDir = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location) ?? ".";
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "assets.eltabex.local", assetsDir,
                    CoreWebView2HostResourceAccessKind.Allow);

                // The page is built now, after WebView2 is ready, from the snapshot taken in the
                // constructor.
                _webView.NavigateToString(BuildHtml());
            }
            catch (Exception ex)
            {
                // The full exception, including its stack trace, goes to the log; the user sees
                // only the message.
                Logger.Error($"WebView init failed: {ex}");
                // Owned by this form, so the box appears over the wizard window.
                MessageBox.Show(this,
                    $"Couldn't open the setup wizard. ({ex.Message})",
                    "eltaBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Abort lets the code that shows the dialog tell a failed setup apart from the OK
                // set by the close action.
                DialogResult = DialogResult.Abort;
                Close();
            }
        }

        // ───────────────────────────────────────────────────────────────────
        // JS ⇆ C# message bus
        // ───────────────────────────────────────────────────────────────────

        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The page always sends JSON.stringify output. A message that is not a string comes
            // back empty here and is dropped.
            var raw = e.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(raw)) return;

            string action;
            string name;
            string password;
            try
            {
                // Missing fields become null through the null-conditionals. A message that parses
                // to a non-object, such as a bare number, throws on indexing and is caught below.
                var jt = JToken.Parse(raw);
                action   = jt["action"]?.ToString();
                name     = jt["name"]?.ToString();
                password = jt["password"]?.ToString();
            }
            catch (Exception ex)
            {
                // The raw message is logged as received; a bad message is ignored rather than
                // answered.
                Logger.Warn($"Onboarding: invalid web message '{raw}': {ex.Message}");
                return;
            }

            // A null or unknown action matches no case and is ignored without a reply.
            switch (action)
            {
                case "createChild":
                    // Awaited, so the reply is posted only after the account call finishes. As an
                    // async void handler, exceptions escaping here are not caught by this method.
                    await HandleCreateChild(name, password);
                    break;

                case "openPasswordSettings":
                    // The reply lets the page know the request was handled; only the user's later
                    // check-again click re-reads the password state.
                    LocalAccountInspector.OpenWindowsSignInOptions();
                    Post(new { type = "passwordSettingsOpened" });
                    break;

                case "checkPassword":
                {
                    // Queried fresh on each check rather than reusing _currentUserNoPassword, so a
                    // password set in Settings after the wizard opened is seen.
                    bool stillNoPw = !LocalAccountInspector.CurrentUserRequiresPassword();
                    // The page goes to the done section when stillNoPassword is false, and stays
                    // with an error otherwise.
                    Post(new { type = "passwordCheckResult", stillNoPassword = stillNoPw });
                    break;
                }

                // Sent by the done page and by Continue in forced add-child mode.
                case "close":
                    // OK tells the caller the wizard was finished normally.
                    DialogResult = DialogResult.OK;
                    Close();
                    break;
            }
        }

        /// <summary>
        /// The account call runs on a thread-pool thread so the window stays responsive. The await
        /// resumes on the UI thread, where Post can use CoreWebView2.
        /// </summary>
        private async Task HandleCreateChild(string name, string password)
        {
            string error = null;
            // The lambda assigns the captured local error through the out argument; it is read
            // only after the await. The name is trimmed with a null guard, and the password is
            // passed unchanged.
            bool ok = await Task.Run(() =>
                LocalAccountInspector.CreateChildAccount(name?.Trim(), password, out error));

            // The reply carries the trimmed name, with null sent as an empty string. The page puts
            // it into textContent, so it is shown as text and not parsed as HTML.
            Post(new
            {
                type  = "createChildResult",
                ok    = ok,
                name  = (name ?? "").Trim(),
                error = error,
            });
        }

        /// <summary>
        /// Serializes any anonymous object to JSON and sends it as a string, which the page reads
        /// with JSON.parse. It does nothing while CoreWebView2 is still null, and send failures are
        /// only logged because callers are event handlers.
        /// </summary>
        private void Post(object payload)
        {
            try
            {
                var s = JsonConvert.SerializeObject(payload);
                _webView?.CoreWebView2?.PostWebMessageAsString(s);
            }
            catch (Exception ex)
            {
                Logger.Warn($"PostWebMessage failed: {ex.Message}");
            }
        }

        // ───────────────────────────────────────────────────────────────────
        // HTML — single inlined template, no external runtime deps
        // ───────────────────────────────────────────────────────────────────

        private string BuildHtml()
        {
            // string.Format: all `{` and `}` inside CSS/JS need to be
            // doubled. Values computed here are injected once.
            string firstPage = _forceCreateChild
                ? "create"
                : _needsCreateChild
                    ? "create"
                    : _currentUserNoPassword
                        ? "password"
                        : "done";

            // Example: with no child and no password this is 2; create shows "Step 1 of 2" and the
            // password page then shows step 2. With only the password missing it is 1, and the
            // password page is "Step 1 of 1".
            int totalSteps =
                (_needsCreateChild ? 1 : 0) +
                (_currentUserNoPassword ? 1 : 0);
            // Zero makes the page's showPage leave the step indicator empty, because it writes a
            // step only when totalSteps is above zero.
            if (_forceCreateChild) totalSteps = 0;

            // Display name of the account flagged as the current user, or the Windows user name if
            // none is flagged. It is shown only in the single-account intro.
            string adminUser = _accounts.FirstOrDefault(a => a.IsCurrentUser)?.DisplayName ?? Environment.UserName;
            // Counted again here because the count from ComputeStateFromMachine is local to that
            // method.
            int admins = _accounts.Count(a => a.IsAdmin);

            // The intro is inserted into the page as raw HTML through placeholder {0}, so any
            // markup in it is rendered.
            string stepIntro;
            // Forced mode gets its own wording, whatever the account counts are.
            if (_forceCreateChild)
            {
                stepIntro = "Add another child account. They’ll show up on the Windows login screen alongside your existing accounts.";
            }
            else if (_accounts.Count == 1)
            {
                // The only intro carrying text from the machine, so the name is HTML-encoded
                // before it is wrapped in the strong tag.
                stepIntro = $"Right now there is only one account on this PC: <strong>{System.Web.HttpUtility.HtmlEncode(adminUser)}</strong>. "
                          + "For eltaBex to work, each child needs their own Windows account.";
            }
            else
            {
                // Example: two admins give "(2 administrators found)", one gives "(1 administrator
                // found)". This branch also covers an empty account list.
                stepIntro = "None of the accounts on this PC are child accounts "
                          + $"({admins} administrator{(admins == 1 ? "" : "s")} found). "
                          + "For eltaBex to work, each child needs their own Windows account.";
            }

            // Resource URI the HTML uses to reference our installed-alongside assets.
            string assetUri = "https://assets.eltabex.local/rocks.png";

            // A verbatim string, so each double quote in the HTML is written twice. Because it
            // goes through string.Format, each literal brace is doubled and only {0} to {5} are
            // placeholders; a single brace added anywhere in the CSS or script throws
            // FormatException at runtime.
            string html = @"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<title>eltaBex setup</title>
<style>
  :root {{
    --green:        #16A34A;
    --green-dark:   #15803D;
    --green-soft:   #ECFDF5;
    --green-text:   #047857;
    --teal:         #0F4F52;
    --slate-900:    #0F172A;
    --slate-700:    #334155;
    --slate-500:    #64748B;
    --slate-400:    #94A3B8;
    --slate-200:    #E2E8F0;
    --slate-50:     #F8FAFC;
    --red-bg:       #FEF2F2;
    --red-text:     #B91C1C;
    --amber:        #E89F3C;
    --shadow-card:  0 8px 24px rgba(15, 79, 82, 0.08);
    --shadow-btn:   0 6px 18px rgba(22, 163, 74, 0.28);
  }}
  html, body {{
    margin: 0; padding: 0; height: 100%;
    background: #FFFFFF;
    color: var(--slate-900);
    font-family: 'Segoe UI', -apple-system, BlinkMacSystemFont, 'Roboto', 'Helvetica Neue', sans-serif;
    font-size: 14px; line-height: 1.5;
    overflow: hidden;  /* hide both scrollbars — wizard is fixed-layout */
    -webkit-font-smoothing: antialiased;
  }}
  .shell {{
    display: flex; flex-direction: column; min-height: 100vh;
  }}

  /* ─── Decorative footer (rocks/landscape band) ───
     Rendered as an <img> so the element naturally takes the image's own
     aspect ratio — no top-clipping of the white-fade portion. The flex
     column's `margin-top: auto` floats it to the bottom of the wizard even
     when the page above is shorter. `display: block` kills the baseline
     gap that inline images otherwise inherit. */
  .footer-art {{
    margin-top: auto;
    width: 100%;
    display: block;
    pointer-events: none;
    user-select: none;
  }}

  /* ─── Brand bar ─── */
  .brandbar {{
    display: flex; align-items: center; gap: 10px;
    padding: 18px 36px;
    border-bottom: 1px solid var(--slate-200);
    background: #FFFFFF;
  }}
  .brand-logo {{
    width: 28px; height: 28px;
    border-radius: 7px;
    background: linear-gradient(135deg, #16A34A 0%, #0F4F52 100%);
    display: inline-flex; align-items: center; justify-content: center;
    color: #FFFFFF; font-weight: 700; font-size: 13px;
    box-shadow: var(--shadow-btn);
  }}
  .brand-name {{
    font-weight: 700; font-size: 18px; color: var(--slate-900); letter-spacing: -0.2px;
  }}
  .brand-spacer {{ flex: 1; }}
  .brand-step {{
    font-size: 12px; color: var(--slate-500); font-weight: 500;
  }}

  /* ─── Page content ─── */
  .page {{ display: none; padding: 32px 40px 24px; }}
  .page.active {{ display: block; }}

  .title {{
    font-size: 26px; font-weight: 700; letter-spacing: -0.4px;
    color: var(--slate-900); margin: 0 0 8px;
  }}
  .lead  {{
    font-size: 14.5px; color: var(--slate-700); margin: 0 0 28px; max-width: 56ch;
  }}
  .lead strong {{ color: var(--slate-900); font-weight: 600; }}

  /* ─── Forms ─── */
  .field {{ margin-bottom: 18px; }}
  label {{
    display: block; font-weight: 600; font-size: 13px;
    color: var(--slate-700); margin-bottom: 6px;
  }}
  label .muted {{ color: var(--slate-400); font-weight: 500; }}
  input[type=text], input[type=password] {{
    width: 100%; box-sizing: border-box;
    padding: 11px 14px;
    border: 1px solid var(--slate-200);
    border-radius: 10px;
    font: 500 14px/1.4 'Segoe UI', sans-serif;
    color: var(--slate-900);
    background: #FFFFFF;
    transition: border-color 120ms, box-shadow 120ms;
  }}
  input[type=text]:focus, input[type=password]:focus {{
    outline: none;
    border-color: var(--green);
    box-shadow: 0 0 0 4px rgba(22, 163, 74, 0.12);
  }}
  input:disabled {{ background: var(--slate-50); color: var(--slate-500); }}
  .hint {{ display: block; margin-top: 6px; color: var(--slate-500); font-size: 12px; }}

  .password-row {{ display: flex; gap: 10px; align-items: center; }}
  .password-row input {{ flex: 1; }}
  .toggle-show {{
    display: inline-flex; align-items: center; gap: 6px;
    color: var(--slate-700); font-size: 13px; cursor: pointer;
    user-select: none;
  }}
  .toggle-show input {{ width: 14px; height: 14px; accent-color: var(--green); }}

  /* ─── Buttons ─── */
  .actions {{ margin-top: 28px; display: flex; gap: 12px; flex-wrap: wrap; }}
  button {{
    font-family: inherit; cursor: pointer; border: none;
  }}
  .btn-primary {{
    background: var(--green); color: #FFFFFF;
    padding: 13px 28px; border-radius: 9999px;
    font-weight: 600; font-size: 14.5px; letter-spacing: 0.1px;
    box-shadow: var(--shadow-btn);
    transition: background 120ms, transform 80ms;
  }}
  .btn-primary:hover {{ background: var(--green-dark); }}
  .btn-primary:active {{ transform: translateY(1px); }}
  .btn-primary:disabled {{
    background: var(--slate-200); color: var(--slate-500);
    box-shadow: none; cursor: default;
  }}
  .btn-secondary {{
    background: #FFFFFF; color: var(--slate-700);
    padding: 12px 22px; border-radius: 9999px;
    font-weight: 600; font-size: 14px;
    border: 1.5px solid var(--slate-200);
    transition: border-color 120ms, color 120ms;
  }}
  .btn-secondary:hover {{ border-color: var(--slate-400); color: var(--slate-900); }}
  .btn-link {{
    background: transparent; color: var(--slate-500); font-size: 13px;
    padding: 8px 0; text-decoration: underline; text-underline-offset: 3px;
  }}

  /* ─── Status / alerts ─── */
  .status {{
    margin-top: 18px; padding: 12px 14px; border-radius: 10px; font-size: 13.5px;
    display: none;
  }}
  .status.show {{ display: block; }}
  .status.success {{ background: var(--green-soft); color: var(--green-text); border: 1px solid #A7F3D0; }}
  .status.error   {{ background: var(--red-bg);     color: var(--red-text);   border: 1px solid #FCA5A5; }}
  .status.info    {{ background: var(--slate-50);   color: var(--slate-700);  border: 1px solid var(--slate-200); }}

  /* ─── Warning page ─── */
  .warn-card {{
    display: flex; gap: 14px; align-items: flex-start;
    padding: 18px 20px;
    background: #FFFBEB; border: 1px solid #FDE68A; border-radius: 14px;
    margin-bottom: 24px;
  }}
  .warn-icon {{
    width: 36px; height: 36px; border-radius: 50%;
    background: #FEF3C7;
    color: var(--amber);
    display: inline-flex; align-items: center; justify-content: center;
    font-size: 22px; flex-shrink: 0;
  }}
  .warn-title {{ font-weight: 600; color: var(--slate-900); margin: 0 0 4px; }}
  .warn-body  {{ color: var(--slate-700); font-size: 14px; margin: 0; }}

  /* ─── Done page ─── */
  .done-wrap {{
    display: flex; flex-direction: column; align-items: center; text-align: center;
    padding: 24px 0 0;
  }}
  .done-check {{
    width: 88px; height: 88px; border-radius: 50%;
    background: var(--green-soft);
    color: var(--green); font-size: 48px;
    display: inline-flex; align-items: center; justify-content: center;
    margin-bottom: 20px;
  }}
  .done-title {{ font-size: 24px; font-weight: 700; margin: 0 0 8px; color: var(--slate-900); }}
  .done-body  {{ color: var(--slate-700); max-width: 46ch; margin: 0 0 28px; }}
</style>
</head>
<body>
  <div class=""shell"">
    <div class=""brandbar"">
      <span class=""brand-logo"">3</span>
      <span class=""brand-name"">eltaBex</span>
      <span class=""brand-spacer""></span>
      <span class=""brand-step"" id=""stepIndicator""></span>
    </div>

    <!-- ─── Page: Create child ─── -->
    <section class=""page"" id=""page-create"" data-step=""1"">
      <h1 class=""title"" id=""createTitle"">Add a child account</h1>
      <p class=""lead"" id=""createIntro"">{0}</p>

      <div class=""field"">
        <label for=""childName"">Child’s name</label>
        <input id=""childName"" type=""text"" maxlength=""20""
               autocomplete=""off"" spellcheck=""false"" />
        <span class=""hint"">First name or nickname is fine. 20 characters or fewer.</span>
      </div>

      <div class=""field"">
        <label for=""childPassword"">Password <span class=""muted"">(optional)</span></label>
        <div class=""password-row"">
          <input id=""childPassword"" type=""password"" autocomplete=""new-password"" />
          <label class=""toggle-show""><input type=""checkbox"" id=""showPw"" /> Show</label>
        </div>
        <span class=""hint"">Leave blank for no password.</span>
      </div>

      <div class=""status"" id=""createStatus""></div>

      <div class=""actions"" id=""createActions"">
        <button class=""btn-primary"" id=""createBtn"">Create child account</button>
      </div>

      <div class=""actions"" id=""successActions"" style=""display:none;"">
        <button class=""btn-secondary"" id=""addAnotherBtn"">Add another child</button>
        <button class=""btn-primary""   id=""continueAfterCreateBtn"">Continue</button>
      </div>
    </section>

    <!-- ─── Page: Admin password warning ─── -->
    <section class=""page"" id=""page-password"" data-step=""2"">
      <h1 class=""title"">Add a password to your account</h1>
      <p class=""lead"">
        Your Windows account currently has no password. Without one, your child
        can sign in as you with administrator access and turn off eltaBex.
      </p>

      <div class=""warn-card"">
        <div class=""warn-icon"">!</div>
        <div>
          <p class=""warn-title"">Set a password in Windows settings</p>
          <p class=""warn-body"">
            It takes 30 seconds. Click below and choose ""Password"" → ""Add"".
            Come back here once you’ve set it.
          </p>
        </div>
      </div>

      <div class=""actions"">
        <button class=""btn-primary"" id=""openPwSettingsBtn"">Open Windows password settings</button>
      </div>

      <div class=""actions"" id=""checkAgainWrap"" style=""display:none;"">
        <button class=""btn-secondary"" id=""checkAgainBtn"">I added a password — check again</button>
      </div>

      <div class=""status"" id=""pwStatus""></div>

      <div class=""actions"">
        <button class=""btn-link"" id=""skipPwBtn"">I’ll do this later</button>
      </div>
    </section>

    <!-- ─── Page: Done ─── -->
    <section class=""page"" id=""page-done"">
      <div class=""done-wrap"">
        <div class=""done-check"">✓</div>
        <h1 class=""done-title"">You’re all set!</h1>
        <p class=""done-body"">
          eltaBex is keeping an eye on the accounts you set up. To add another
          child later, open the Manager and click <em>Add another child</em>.
        </p>
        <div class=""actions"">
          <button class=""btn-primary"" id=""continueBtn"">Continue to eltaBex</button>
        </div>
      </div>
    </section>

    <!-- Decorative landscape band; rendered when rocks.png is present -->
    <img class=""footer-art"" src=""{1}"" alt="""" />
  </div>

<script>
  const state = {{
    firstPage:        ""{2}"",
    totalSteps:       {3},
    forceCreateChild: {4},
    currentNoPw:      {5},
    createdAny:       false
  }};

  const host = window.chrome.webview;

  function postHost(msg) {{
    host.postMessage(JSON.stringify(msg));
  }}
  host.addEventListener('message', e => {{
    let msg;
    try {{ msg = JSON.parse(e.data); }} catch {{ return; }}
    if (msg.type === 'createChildResult')      return onCreateChildResult(msg);
    if (msg.type === 'passwordCheckResult')    return onPasswordCheckResult(msg);
  }});

  function showPage(id, stepNum) {{
    document.querySelectorAll('.page').forEach(p => p.classList.remove('active'));
    const page = document.getElementById('page-' + id);
    if (page) page.classList.add('active');
    const step = document.getElementById('stepIndicator');
    if (stepNum && state.totalSteps > 0) step.textContent = 'Step ' + stepNum + ' of ' + state.totalSteps;
    else step.textContent = '';
  }}

  // initial routing
  if (state.firstPage === 'create')       showPage('create',   1);
  else if (state.firstPage === 'password') showPage('password', 1);
  else                                    showPage('done');

  // ───────────── Create child page ─────────────
  const childName     = document.getElementById('childName');
  const childPassword = document.getElementById('childPassword');
  const showPw        = document.getElementById('showPw');
  const createBtn     = document.getElementById('createBtn');
  const createStatus  = document.getElementById('createStatus');
  const createActions = document.getElementById('createActions');
  const successActions= document.getElementById('successActions');

  showPw.addEventListener('change', () => {{
    childPassword.type = showPw.checked ? 'text' : 'password';
  }});

  function setStatus(el, kind, text) {{
    el.className = 'status ' + kind + ' show';
    el.textContent = text;
  }}
  function clearStatus(el) {{
    el.className = 'status';
    el.textContent = '';
  }}

  createBtn.addEventListener('click', () => {{
    const name = (childName.value || '').trim();
    if (!name) {{
      setStatus(createStatus, 'error', ""Please enter a name for the child."");
      childName.focus();
      return;
    }}
    setStatus(createStatus, 'info', 'Creating account…');
    createBtn.disabled = true;
    childName.disabled = true;
    childPassword.disabled = true;
    showPw.disabled = true;
    postHost({{ action: 'createChild', name: name, password: childPassword.value }});
  }});

  function onCreateChildResult(msg) {{
    createBtn.disabled = false;
    if (!msg.ok) {{
      setStatus(createStatus, 'error', msg.error || ""Couldn't create the account."");
      childName.disabled = false;
      childPassword.disabled = false;
      showPw.disabled = false;
      return;
    }}
    state.createdAny = true;
    setStatus(createStatus, 'success',
      '✓ Created ""' + msg.name + '"". They will appear on the Windows login screen.');
    createActions.style.display = 'none';
    successActions.style.display = 'flex';
  }}

  document.getElementById('addAnotherBtn').addEventListener('click', () => {{
    childName.value = '';
    childPassword.value = '';
    childName.disabled = false;
    childPassword.disabled = false;
    showPw.disabled = false;
    showPw.checked = false;
    childPassword.type = 'password';
    clearStatus(createStatus);
    successActions.style.display = 'none';
    createActions.style.display = 'flex';
    childName.focus();
  }});

  document.getElementById('continueAfterCreateBtn').addEventListener('click', () => {{
    // Add-another-child mode: just dismiss. First-run mode: continue to
    // password warning if it applies, else done.
    if (state.forceCreateChild) {{ postHost({{ action: 'close' }}); return; }}
    if (state.currentNoPw) {{
      showPage('password', state.createdAny ? 2 : 1);
    }} else {{
      showPage('done');
    }}
  }});

  // ───────────── Password warning page ─────────────
  const openPwSettings = document.getElementById('openPwSettingsBtn');
  const checkAgainWrap = document.getElementById('checkAgainWrap');
  const checkAgainBtn  = document.getElementById('checkAgainBtn');
  const pwStatus       = document.getElementById('pwStatus');

  openPwSettings.addEventListener('click', () => {{
    postHost({{ action: 'openPasswordSettings' }});
    checkAgainWrap.style.display = 'flex';
    setStatus(pwStatus, 'info',
      ""Windows settings will open in a moment. Add a password, then come back and click \""check again\""."");
  }});
  checkAgainBtn.addEventListener('click', () => {{
    setStatus(pwStatus, 'info', 'Checking…');
    postHost({{ action: 'checkPassword' }});
  }});
  function onPasswordCheckResult(msg) {{
    if (!msg.stillNoPassword) {{
      showPage('done');
    }} else {{
      checkAgainBtn.textContent = ""Still no password — try again"";
      setStatus(pwStatus, 'error',
        ""Windows still reports your account has no password. Try the steps again in Settings."");
    }}
  }}
  document.getElementById('skipPwBtn').addEventListener('click', () => {{
    showPage('done');
  }});

  // ───────────── Done page ─────────────
  document.getElementById('continueBtn').addEventListener('click', () => {{
    postHost({{ action: 'close' }});
  }});

  // initial focus
  setTimeout(() => {{
    if (state.firstPage === 'create') childName.focus();
  }}, 80);
</script>
</body>
</html>";

            // Arguments fill {0} to {5} in order: intro HTML, footer image source, first page id
            // inside a quoted JS string, step count, and two booleans. The booleans are spelled as
            // lowercase text because C# bool formats as True and False, which are not JS literals.
            return string.Format(html,
                stepIntro,
                assetUri,
                firstPage,
                totalSteps,
                _forceCreateChild ? "true" : "false",
                _currentUserNoPassword ? "true" : "false");
        }

        /// <summary>
        /// Disposes the WebView2 control together with the form, only when called from Dispose and
        /// not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed objects such as the control are touched only on this path.
            if (disposing)
            {
                // Errors while tearing down the browser control are ignored so form disposal
                // always reaches the base call.
                try { _webView?.Dispose(); } catch { /* ignore */ }
            }
            // The base class runs last, after the form's own control has been released.
            base.Dispose(disposing);
        }
    }
}
