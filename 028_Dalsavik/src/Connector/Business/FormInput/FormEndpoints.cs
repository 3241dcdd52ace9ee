using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Dalsavik.Connector.Business.FormInput
{
    /// <summary>
    /// The routes behind the formUrl that CreateFormExecutor hands out, mapped by the Api and the
    /// Runtime alike: GET gives the form's status and definition, POST stores one submission for
    /// formInput.getSubmissions.
    /// </summary>
    public static class FormEndpoints
    {
        public sealed record FormSubmission(JsonElement Data, string? SubmitterName);

        /// <param name="isSignedIn">The program's own sign-in check, asked only for a form created with requireAuth.</param>
        public static void Map(IEndpointRouteBuilder app, Func<HttpContext, bool> isSignedIn)
        {
            app.MapGet("/api/forms/{formId}", async (string formId, HttpContext http) =>
                await FormStore.Instance.GetFormStatusAsync(formId) is not { } form
                    ? Results.NotFound(new { error = "Form not found." })
                    : SignInRequired(JsonSerializer.SerializeToElement(form), http, isSignedIn) ? Results.Unauthorized() : Results.Ok(form));

            app.MapPost("/api/forms/{formId}", async (string formId, FormSubmission submission, HttpContext http) =>
            {
                if (submission.Data.ValueKind != JsonValueKind.Object)
                    return Results.BadRequest(new { error = "data must be a JSON object of the form's fields." });
                var form = await FormStore.Instance.GetFormStatusAsync(formId);
                if (form is null)
                    return Results.NotFound(new { error = "Form not found." });
                var status = JsonSerializer.SerializeToElement(form);
                if (SignInRequired(status, http, isSignedIn))
                    return Results.Unauthorized();
                // An expired form, or one that holds its maxSubmissions, takes no more.
                if (status.GetProperty("status").GetString() == "closed")
                    return Results.Conflict(new { error = "The form is closed." });
                var submissionId = await FormStore.Instance.SaveSubmissionAsync(formId, submission.Data.GetRawText(), submission.SubmitterName);
                return Results.Ok(new { submissionId, formId, ok = true });
            });
        }

        // requireAuth lives only inside the stored definition (CreateFormExecutor).
        private static bool SignInRequired(JsonElement form, HttpContext http, Func<HttpContext, bool> isSignedIn) =>
            form.GetProperty("definition") is { ValueKind: JsonValueKind.Object } definition
            && definition.TryGetProperty("requireAuth", out var requireAuth) && requireAuth.ValueKind == JsonValueKind.True
            && !isSignedIn(http);
    }
}
