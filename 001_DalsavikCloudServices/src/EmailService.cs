/*
 * Builds and sends transactional emails through the MailerSend HTTP API: a contact-form message to
 * the admin inbox, admin notices about license registrations, renewals and plan changes, and user
 * notices about approval, rejection, expiry and password events. Each public method composes a
 * subject, a plain-text body and an HTML body, HTML-escaping interpolated values in the HTML part.
 * It then hands them to the contact sender, an admin sender that targets MailerSend:ToEmail, or a
 * user sender that targets the given address. All of these read the MailerSend config section on
 * each call and funnel into SendMailerSendAsync, which posts the JSON payload with a bearer token.
 * Exceptions raised while sending are caught and logged, then either returned as an (ok, error)
 * tuple or dropped.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// MailerSend transactional email — contact form and license registration notifications.
/// Config section: MailerSend (ApiToken, FromEmail, ToEmail).
/// </summary>
public sealed class EmailService
{
    /// <summary>
    /// Read on every send rather than cached, so MailerSend settings and base URLs are looked up
    /// each time an email is built.
    /// </summary>
    private readonly IConfiguration             _config;
    private readonly ILogger<EmailService>      _logger;
    /// <summary>
    /// Supplies a new HttpClient per send; SendMailerSendAsync sets the bearer header on that
    /// client's default headers, so the header belongs to that one instance only.
    /// </summary>
    private readonly IHttpClientFactory         _httpClientFactory;

    public EmailService(
        IConfiguration           config,
        ILogger<EmailService>    logger,
        IHttpClientFactory       httpClientFactory)
    {
        _config            = config;
        _logger            = logger;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Forwards a visitor's contact-form message to the configured admin inbox, with reply_to set
    /// to the visitor so a reply from the inbox goes back to them; returns (true, null) on a 2xx
    /// response, otherwise (false, text) with a message suitable for showing to the visitor.
    /// </summary>
    public async Task<(bool ok, string? error)> SendContactEmailAsync(
        string name, string email, string message)
    {
        try
        {
            var section   = _config.GetSection("MailerSend");
            // A missing ApiToken or ToEmail throws here, and the catch below turns it into the
            // same generic failure an API error gives; the admin and user senders instead skip
            // with a warning. FromEmail falls back to a fixed sender address.
            var apiToken  = section["ApiToken"]    ?? throw new InvalidOperationException("MailerSend:ApiToken not configured");
            var fromEmail = section["FromEmail"]   ?? "support@dalsavik.com";
            var toEmail   = section["ToEmail"]     ?? throw new InvalidOperationException("MailerSend:ToEmail not configured");

            // The anonymous object's property names become the JSON field names (from, to,
            // reply_to, subject, text, html). The text body carries raw input; the HTML body
            // escapes each value and replaces newlines with <br/> after escaping, so the inserted
            // tags stay intact: "a\nb<c" becomes "a<br/>b&lt;c".
            var payload = new
            {
                from    = new { email = fromEmail, name = "Dalsavik" },
                to      = new[] { new { email = toEmail } },
                reply_to = new[] { new { email, name } },
                subject = $"[Dalsavik] New message from {name}",
                text    = $"Name: {name}\nEmail: {email}\n\n{message}",
                html    = $"<p><strong>Name:</strong> {WebUtility.HtmlEncode(name)}</p>" +
                          $"<p><strong>Email:</strong> {WebUtility.HtmlEncode(email)}</p>" +
                          $"<hr/><p>{WebUtility.HtmlEncode(message).Replace("\n", "<br/>")}</p>",
            };

            // The log context carries the visitor's address; the API response body is logged only
            // when the call fails.
            return await SendMailerSendAsync(apiToken, payload, $"Contact email from {email}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send contact email via MailerSend");
            // Exception detail stays in the log; the caller only ever sees this fixed text.
            return (false, "Failed to send message. Please try again later.");
        }
    }

    /// <summary>Notify admin of a new license registration.</summary>
    public async Task SendRegistrationAdminNotificationAsync(
        string displayName, string email, string licenseTier, bool requiresApproval)
    {
        var tierLabel = RegistrationApproval.TierLabel(licenseTier);
        var adminUrl  = GetAdminUsersUrl();
        // requiresApproval picks both the status line and the subject: true gives a subject naming
        // the tier and ending "(approval needed)", false gives one naming the user instead.
        var status    = requiresApproval ? "PENDING ADMIN APPROVAL" : "Auto-approved (Free)";

        var subject = requiresApproval
            ? $"[Dalsavik] License registration — {tierLabel} (approval needed)"
            : $"[Dalsavik] New Free license registration — {displayName}";

        // The plain-text part interpolates values unescaped; only the HTML part passes them
        // through Enc.
        var text = $"New Dalsavik license registration\n\n" +
                   $"Name:   {displayName}\n" +
                   $"Email:  {email}\n" +
                   $"Tier:   {tierLabel}\n" +
                   $"Status: {status}\n\n" +
                   $"Review pending registrations: {adminUrl}";

        var html = $"<h2>New license registration</h2>\n" +
                   $"<p><strong>Name:</strong> {Enc(displayName)}</p>\n" +
                   $"<p><strong>Email:</strong> {Enc(email)}</p>\n" +
                   $"<p><strong>Tier:</strong> {Enc(tierLabel)}</p>\n" +
                   $"<p><strong>Status:</strong> {Enc(status)}</p>\n" +
                   $"<p><a href=\"{Enc(adminUrl)}\">Open admin panel →</a></p>";

        // If MailerSend is not configured or the send fails, this only logs and returns normally,
        // so the caller cannot tell whether the admin was notified.
        await TrySendAdminEmailAsync(subject, text, html);
    }

    /// <summary>Email user that their registration is pending.</summary>
    public async Task SendRegistrationPendingUserEmailAsync(
        string displayName, string email, string licenseTier)
    {
        var tierLabel = RegistrationApproval.TierLabel(licenseTier);
        var subject   = $"[Dalsavik] {tierLabel} license — pending approval";
        var text      = $"Hi {displayName},\n\n" +
                        $"Thank you for registering for Dalsavik {tierLabel}.\n\n" +
                        $"Your license request is pending admin approval. We will email you " +
                        $"once it has been reviewed — usually within one business day.\n\n" +
                        $"You will not be able to sign in until your license is approved.\n\n" +
                        $"— The Dalsavik Team";
        var html      = $"<p>Hi {Enc(displayName)},</p>\n" +
                        $"<p>Thank you for registering for <strong>Dalsavik {Enc(tierLabel)}</strong>.</p>\n" +
                        $"<p>Your license request is <strong>pending admin approval</strong>. We will email you once it has been reviewed.</p>\n" +
                        $"<p>You will not be able to sign in until your license is approved.</p>\n" +
                        $"<p>— The Dalsavik Team</p>";

        // Failures are logged by TrySendUserEmailAsync and not reported to the caller.
        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// Called by ApproveAsync for a first registration; links to the app entry URL built by
    /// GetAppUrl.
    /// </summary>
    public async Task SendRegistrationApprovedUserEmailAsync(
        string displayName, string email, string licenseTier)
    {
        var tierLabel = RegistrationApproval.TierLabel(licenseTier);
        var appUrl    = GetAppUrl();
        var subject   = $"[Dalsavik] Your {tierLabel} license is approved — you can sign in now";
        var text      = $"Hi {displayName},\n\n" +
                        $"Good news — your Dalsavik {tierLabel} license has been approved!\n\n" +
                        $"You can now sign in and use the application: {appUrl}\n\n" +
                        $"— The Dalsavik Team";
        var html      = $"<p>Hi {Enc(displayName)},</p>\n" +
                        $"<p><strong>Good news — your Dalsavik {Enc(tierLabel)} license has been approved!</strong></p>\n" +
                        $"<p>You can now sign in and use the application.</p>\n" +
                        $"<p><a href=\"{Enc(appUrl)}\">Open Dalsavik and sign in →</a></p>\n" +
                        $"<p>— The Dalsavik Team</p>";

        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// Called by RejectAsync for a rejected first registration; the email gives no reason and
    /// points the user at the support address.
    /// </summary>
    public async Task SendRegistrationRejectedUserEmailAsync(
        string displayName, string email, string licenseTier)
    {
        var tierLabel = RegistrationApproval.TierLabel(licenseTier);
        var subject   = "[Dalsavik] License request update";
        var text      = $"Hi {displayName},\n\n" +
                        $"We were unable to approve your Dalsavik {tierLabel} license request at this time.\n\n" +
                        $"If you believe this is a mistake, please contact support@dalsavik.com.\n\n" +
                        $"— The Dalsavik Team";
        var html      = $"<p>Hi {Enc(displayName)},</p>\n" +
                        $"<p>We were unable to approve your <strong>Dalsavik {Enc(tierLabel)}</strong> license request at this time.</p>\n" +
                        $"<p>If you believe this is a mistake, please contact <a href=\"mailto:support@dalsavik.com\">support@dalsavik.com</a>.</p>\n" +
                        $"<p>— The Dalsavik Team</p>";

        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// Admin notice for a renewal request; always worded as needing approval, unlike the
    /// registration and plan-change notices, which take a requiresApproval flag.
    /// </summary>
    public async Task SendRenewalAdminNotificationAsync(
        string displayName, string email, string licenseTier)
    {
        var tierLabel = RegistrationApproval.TierLabel(licenseTier);
        var adminUrl  = GetAdminUsersUrl();
        var subject   = $"[Dalsavik] License renewal — {tierLabel} (approval needed)";
        var text      = $"Dalsavik license renewal request\n\n" +
                        $"Name:  {displayName}\n" +
                        $"Email: {email}\n" +
                        $"Tier:  {tierLabel}\n\n" +
                        $"Approve or reject in admin: {adminUrl}";
        var html      = $"<h2>License renewal request</h2>\n" +
                        $"<p><strong>Name:</strong> {Enc(displayName)}</p>\n" +
                        $"<p><strong>Email:</strong> {Enc(email)}</p>\n" +
                        $"<p><strong>Tier:</strong> {Enc(tierLabel)}</p>\n" +
                        $"<p><a href=\"{Enc(adminUrl)}\">Open admin panel →</a></p>";

        await TrySendAdminEmailAsync(subject, text, html);
    }

    /// <summary>
    /// User-side acknowledgement of a renewal request; contains no link, only the tier label.
    /// </summary>
    public async Task SendRenewalPendingUserEmailAsync(
        string displayName, string email, string licenseTier)
    {
        var tierLabel = RegistrationApproval.TierLabel(licenseTier);
        var subject   = $"[Dalsavik] {tierLabel} renewal — pending approval";
        var text      = $"Hi {displayName},\n\n" +
                        $"We received your Dalsavik {tierLabel} license renewal request.\n\n" +
                        $"It is pending admin approval. We will email you when your renewal is approved.\n\n" +
                        $"— The Dalsavik Team";
        var html      = $"<p>Hi {Enc(displayName)},</p>\n" +
                        $"<p>We received your <strong>Dalsavik {Enc(tierLabel)}</strong> license renewal request.</p>\n" +
                        $"<p>It is <strong>pending admin approval</strong>. We will email you when approved.</p>\n" +
                        $"<p>— The Dalsavik Team</p>";

        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// expiresAt is rendered as yyyy-MM-dd in both bodies, so the time of day is dropped.
    /// </summary>
    public async Task SendRenewalApprovedUserEmailAsync(
        string displayName, string email, string licenseTier, DateTime expiresAt)
    {
        var tierLabel = RegistrationApproval.TierLabel(licenseTier);
        var appUrl    = GetAppUrl();
        var subject   = $"[Dalsavik] Your {tierLabel} license renewal is approved";
        var text      = $"Hi {displayName},\n\n" +
                        $"Your Dalsavik {tierLabel} license renewal has been approved.\n\n" +
                        $"Valid until: {expiresAt:yyyy-MM-dd}\n" +
                        $"Sign in: {appUrl}\n\n" +
                        $"— The Dalsavik Team";
        var html      = $"<p>Hi {Enc(displayName)},</p>\n" +
                        $"<p>Your <strong>Dalsavik {Enc(tierLabel)}</strong> license renewal has been approved.</p>\n" +
                        $"<p>Valid until: <strong>{expiresAt:yyyy-MM-dd}</strong></p>\n" +
                        $"<p><a href=\"{Enc(appUrl)}\">Open Dalsavik and sign in →</a></p>\n" +
                        $"<p>— The Dalsavik Team</p>";

        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// Both tiers pass through TierLabel so the approval subject reads "old → new"; when no
    /// approval is needed the subject instead names the user and only the new tier.
    /// </summary>
    public async Task SendPlanChangeAdminNotificationAsync(
        string displayName, string email, string currentTier, string requestedTier, bool requiresApproval)
    {
        var fromLabel = RegistrationApproval.TierLabel(currentTier);
        var toLabel   = RegistrationApproval.TierLabel(requestedTier);
        var adminUrl  = GetAdminUsersUrl();
        var status    = requiresApproval ? "PENDING ADMIN APPROVAL" : "Auto-applied (Free)";
        var subject   = requiresApproval
            ? $"[Dalsavik] License plan change — {fromLabel} → {toLabel} (approval needed)"
            : $"[Dalsavik] License plan changed to {toLabel} — {displayName}";

        var text = $"Dalsavik license plan change\n\n" +
                   $"Name:    {displayName}\n" +
                   $"Email:   {email}\n" +
                   $"From:    {fromLabel}\n" +
                   $"To:      {toLabel}\n" +
                   $"Status:  {status}\n\n" +
                   $"Review in admin: {adminUrl}";
        var html = $"<h2>License plan change</h2>\n" +
                   $"<p><strong>Name:</strong> {Enc(displayName)}</p>\n" +
                   $"<p><strong>Email:</strong> {Enc(email)}</p>\n" +
                   $"<p><strong>From:</strong> {Enc(fromLabel)}</p>\n" +
                   $"<p><strong>To:</strong> {Enc(toLabel)}</p>\n" +
                   $"<p><strong>Status:</strong> {Enc(status)}</p>\n" +
                   $"<p><a href=\"{Enc(adminUrl)}\">Open admin panel →</a></p>";

        await TrySendAdminEmailAsync(subject, text, html);
    }

    /// <summary>
    /// Tells the user their current plan stays in effect until the requested one is reviewed.
    /// </summary>
    public async Task SendPlanChangePendingUserEmailAsync(
        string displayName, string email, string requestedTier)
    {
        var toLabel = RegistrationApproval.TierLabel(requestedTier);
        var subject = $"[Dalsavik] {toLabel} plan change — pending approval";
        var text    = $"Hi {displayName},\n\n" +
                      $"We received your request to switch to Dalsavik {toLabel}.\n\n" +
                      $"It is pending admin approval. You can keep using your current plan until it is " +
                      $"reviewed. We will email you once it has been approved.\n\n" +
                      $"— The Dalsavik Team";
        var html    = $"<p>Hi {Enc(displayName)},</p>\n" +
                      $"<p>We received your request to switch to <strong>Dalsavik {Enc(toLabel)}</strong>.</p>\n" +
                      $"<p>It is <strong>pending admin approval</strong>. You can keep using your current plan until it is reviewed.</p>\n" +
                      $"<p>— The Dalsavik Team</p>";

        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// licenseTier is the tier after the change; ApproveAsync passes user.LicenseTier after it has
    /// been switched to the requested tier.
    /// </summary>
    public async Task SendPlanChangeApprovedUserEmailAsync(
        string displayName, string email, string licenseTier, DateTime expiresAt)
    {
        var toLabel = RegistrationApproval.TierLabel(licenseTier);
        var appUrl   = GetAppUrl();
        var subject  = $"[Dalsavik] Your plan is now {toLabel}";
        var text     = $"Hi {displayName},\n\n" +
                       $"Your Dalsavik plan is now {toLabel}.\n\n" +
                       $"Valid until: {expiresAt:yyyy-MM-dd}\n" +
                       $"Sign in: {appUrl}\n\n" +
                       $"— The Dalsavik Team";
        var html     = $"<p>Hi {Enc(displayName)},</p>\n" +
                       $"<p>Your Dalsavik plan is now <strong>{Enc(toLabel)}</strong>.</p>\n" +
                       $"<p>Valid until: <strong>{expiresAt:yyyy-MM-dd}</strong></p>\n" +
                       $"<p><a href=\"{Enc(appUrl)}\">Open Dalsavik →</a></p>\n" +
                       $"<p>— The Dalsavik Team</p>";

        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// requestedTier is the tier the user asked for, not the one they keep; RejectAsync passes the
    /// stored requested tier, or the current tier if none was stored.
    /// </summary>
    public async Task SendPlanChangeRejectedUserEmailAsync(
        string displayName, string email, string requestedTier)
    {
        var toLabel = RegistrationApproval.TierLabel(requestedTier);
        var subject = "[Dalsavik] Plan change update";
        var text    = $"Hi {displayName},\n\n" +
                      $"We were unable to approve your request to switch to Dalsavik {toLabel} at this time.\n\n" +
                      $"Your current plan is unchanged. If you believe this is a mistake, please contact support@dalsavik.com.\n\n" +
                      $"— The Dalsavik Team";
        var html    = $"<p>Hi {Enc(displayName)},</p>\n" +
                      $"<p>We were unable to approve your request to switch to <strong>Dalsavik {Enc(toLabel)}</strong> at this time.</p>\n" +
                      $"<p>Your current plan is unchanged. If you believe this is a mistake, please contact <a href=\"mailto:support@dalsavik.com\">support@dalsavik.com</a>.</p>\n" +
                      $"<p>— The Dalsavik Team</p>";

        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// Awaits the result-returning variant and discards its (ok, error) tuple, for callers that
    /// don't need delivery status.
    /// </summary>
    public async Task SendPasswordResetEmailAsync(
        string displayName, string email, string resetUrl)
    {
        await SendPasswordResetEmailWithResultAsync(displayName, email, resetUrl);
    }

    /// <summary>
    /// Returns the tuple from TrySendUserEmailWithResultAsync so a caller can report whether the
    /// reset email went out; unlike TrySendUserEmailAsync it adds no warning log of its own.
    /// </summary>
    public async Task<(bool ok, string? error)> SendPasswordResetEmailWithResultAsync(
        string displayName, string email, string resetUrl)
    {
        var subject = "[Dalsavik] Reset your password";
        var text    = $"Hi {displayName},\n\n" +
                      $"We received a request to reset your Dalsavik password.\n\n" +
                      $"Reset your password (link expires in 24 hours):\n{resetUrl}\n\n" +
                      $"If you did not request this, you can ignore this email.\n\n" +
                      $"— The Dalsavik Team";
        // resetUrl is HTML-escaped inside the href attribute; an "&" in its query string becomes
        // "&amp;", which the browser decodes back when following the link.
        var html    = $"<p>Hi {Enc(displayName)},</p>\n" +
                      $"<p>We received a request to reset your Dalsavik password.</p>\n" +
                      $"<p><a href=\"{Enc(resetUrl)}\">Reset your password →</a></p>\n" +
                      $"<p style=\"color:#666;font-size:0.9em\">This link expires in 24 hours. " +
                      $"If you did not request this, you can ignore this email.</p>\n" +
                      $"<p>— The Dalsavik Team</p>";

        return await TrySendUserEmailWithResultAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// Same pattern as SendPasswordResetEmailAsync: awaits the result variant and ignores the
    /// outcome.
    /// </summary>
    public async Task SendPasswordChangedConfirmationEmailAsync(
        string displayName, string email)
    {
        await SendPasswordChangedConfirmationEmailWithResultAsync(displayName, email);
    }

    public async Task<(bool ok, string? error)> SendPasswordChangedConfirmationEmailWithResultAsync(
        string displayName, string email)
    {
        var appUrl  = GetAppUrl();
        // The timestamp is taken when the email is composed, in UTC to minute precision, and goes
        // through Enc in the HTML body.
        var when    = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC";
        var subject = "[Dalsavik] Your password was changed";
        var text    = $"Hi {displayName},\n\n" +
                      $"Your Dalsavik Cloud password was changed successfully on {when}.\n\n" +
                      $"All active sessions were signed out. Sign in with your new password:\n{appUrl}\n\n" +
                      $"If you did not make this change, contact support@dalsavik.com immediately.\n\n" +
                      $"— The Dalsavik Team";
        var html    = $"<p>Hi {Enc(displayName)},</p>\n" +
                      $"<p>Your <strong>Dalsavik Cloud</strong> password was changed successfully on {Enc(when)}.</p>\n" +
                      $"<p>All active sessions were signed out for your security.</p>\n" +
                      $"<p><a href=\"{Enc(appUrl)}\">Sign in with your new password →</a></p>\n" +
                      $"<p style=\"color:#666;font-size:0.9em\">If you did not make this change, " +
                      $"contact <a href=\"mailto:support@dalsavik.com\">support@dalsavik.com</a> immediately.</p>\n" +
                      $"<p>— The Dalsavik Team</p>";

        // The tuple lets the caller decide how to react if the confirmation could not be sent.
        return await TrySendUserEmailWithResultAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// Points the user at the app to request a renewal; the link comes from GetAppUrl.
    /// </summary>
    public async Task SendLicenseExpiredUserEmailAsync(
        string displayName, string email, string licenseTier)
    {
        var tierLabel = RegistrationApproval.TierLabel(licenseTier);
        var appUrl    = GetAppUrl();
        var subject   = $"[Dalsavik] Your {tierLabel} license has expired";
        var text      = $"Hi {displayName},\n\n" +
                        $"Your Dalsavik {tierLabel} license has expired. You cannot use the application until you renew.\n\n" +
                        $"Sign in and request a renewal: {appUrl}\n\n" +
                        $"— The Dalsavik Team";
        var html      = $"<p>Hi {Enc(displayName)},</p>\n" +
                        $"<p>Your <strong>Dalsavik {Enc(tierLabel)}</strong> license has expired.</p>\n" +
                        $"<p>Sign in and request a renewal to continue using Dalsavik.</p>\n" +
                        $"<p><a href=\"{Enc(appUrl)}\">Open Dalsavik →</a></p>\n" +
                        $"<p>— The Dalsavik Team</p>";

        await TrySendUserEmailAsync(email, displayName, subject, text, html);
    }

    /// <summary>
    /// Admin path: a missing ApiToken or ToEmail (null, empty or whitespace) logs a warning and
    /// returns silently instead of throwing.
    /// </summary>
    private async Task TrySendAdminEmailAsync(string subject, string text, string html)
    {
        try
        {
            var section   = _config.GetSection("MailerSend");
            var apiToken  = section["ApiToken"];
            var fromEmail = section["FromEmail"] ?? "support@dalsavik.com";
            var toEmail   = section["ToEmail"];

            if (string.IsNullOrWhiteSpace(apiToken) || string.IsNullOrWhiteSpace(toEmail))
            {
                _logger.LogWarning("MailerSend not configured — skipping admin email: {Subject}", subject);
                return;
            }

            // Property-name shorthand makes subject, text and html serialize as JSON fields of the
            // same names; there is no reply_to on admin notices.
            var payload = new
            {
                from    = new { email = fromEmail, name = "Dalsavik" },
                to      = new[] { new { email = toEmail } },
                subject,
                text,
                html,
            };

            // An API failure is only logged, since this method has no return value to carry it.
            var (ok, err) = await SendMailerSendAsync(apiToken, payload, subject);
            if (!ok)
                _logger.LogWarning("Admin email failed: {Error}", err);
        }
        catch (Exception ex)
        {
            // Catches what SendMailerSendAsync lets through, such as network errors, so an admin
            // notice never throws to its caller.
            _logger.LogError(ex, "Failed to send admin notification email");
        }
    }

    /// <summary>
    /// Void-returning wrapper used by the notification methods: a failed delivery becomes a warning
    /// log naming the recipient.
    /// </summary>
    private async Task TrySendUserEmailAsync(
        string email, string? name, string subject, string text, string html)
    {
        var (ok, err) = await TrySendUserEmailWithResultAsync(email, name, subject, text, html);
        if (!ok)
            _logger.LogWarning("User email to {Email} failed: {Error}", email, err);
    }

    /// <summary>
    /// Addresses the payload to the single given recipient, with name included (a null name
    /// serializes as null under default options). Only ApiToken is required here, since ToEmail is
    /// not used. Exceptions return their own message as the error, unlike the contact method's
    /// fixed text.
    /// </summary>
    private async Task<(bool ok, string? error)> TrySendUserEmailWithResultAsync(
        string email, string? name, string subject, string text, string html)
    {
        try
        {
            var section   = _config.GetSection("MailerSend");
            var apiToken  = section["ApiToken"];
            var fromEmail = section["FromEmail"] ?? "support@dalsavik.com";

            if (string.IsNullOrWhiteSpace(apiToken))
            {
                _logger.LogWarning("MailerSend not configured — skipping user email to {Email}", email);
                return (false, "MailerSend not configured.");
            }

            var payload = new
            {
                from    = new { email = fromEmail, name = "Dalsavik" },
                to      = new[] { new { email, name } },
                subject,
                text,
                html,
            };

            // The log context names the recipient address so failures in the log can be matched to
            // a user.
            return await SendMailerSendAsync(apiToken, payload, "User email to " + email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send user registration email to {Email}", email);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Base URL precedence is Cloud:BaseUrl, then App:BaseUrl, then a fixed default; trimming a
    /// trailing slash keeps exactly one slash, so a base ending in "/" still yields
    /// ".../admin/users". An empty configured value is not null and is used as is, giving just
    /// "/admin/users".
    /// </summary>
    private string GetAdminUsersUrl()
    {
        var baseUrl = _config["Cloud:BaseUrl"]?.TrimEnd('/')
                   ?? _config["App:BaseUrl"]?.TrimEnd('/')
                   ?? "https://dalsavik.com";
        return $"{baseUrl}/admin/users";
    }

    /// <summary>
    /// Same precedence and trimming as GetAdminUsersUrl, with "/app/" appended.
    /// </summary>
    private string GetAppUrl()
    {
        var baseUrl = _config["Cloud:BaseUrl"]?.TrimEnd('/')
                   ?? _config["App:BaseUrl"]?.TrimEnd('/')
                   ?? "https://dalsavik.com";
        return $"{baseUrl}/app/";
    }

    /// <summary>
    /// HTML-escapes a value for the HTML bodies and href attributes.
    /// </summary>
    private static string Enc(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// Single transport for the sends: serializes the payload with default System.Text.Json options
    /// (property names kept as written), posts it to the MailerSend email endpoint with a Bearer
    /// token, and maps any non-2xx status to (false, generic text) after logging. Network and
    /// serialization exceptions are not caught here; each caller's try/catch handles them.
    /// </summary>
    private async Task<(bool ok, string? error)> SendMailerSendAsync(
        string apiToken, object payload, string logContext)
    {
        // The client is disposed after the call, and the Authorization header on its defaults
        // affects only this instance.
        using var http = _httpClientFactory.CreateClient();
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);

        var json    = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var resp = await http.PostAsync("https://api.mailersend.com/v1/email", content);

        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            // The slice keeps the log entry bounded: a 1200-character body logs its first 500
            // characters, a 40-character body logs all 40.
            _logger.LogError("MailerSend API returned {Status} for {Context}: {Body}",
                (int)resp.StatusCode, logContext, body[..Math.Min(500, body.Length)]);
            // The caller sees only this generic text; status and body are only in the log.
            return (false, $"Failed to send email.");
        }

        // Any 2xx status counts as sent; the response body is read but not inspected.
        _logger.LogInformation("MailerSend email sent: {Context}", logContext);
        return (true, null);
    }
}
