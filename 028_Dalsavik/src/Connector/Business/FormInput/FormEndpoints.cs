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

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapGet("/api/forms/{formId}", async (string formId) =>
                await FormStore.Instance.GetFormStatusAsync(formId) is { } form
                    ? Results.Ok(form)
                    : Results.NotFound(new { error = "Form not found." }));

            app.MapPost("/api/forms/{formId}", async (string formId, FormSubmission submission) =>
            {
                if (submission.Data.ValueKind != JsonValueKind.Object)
                    return Results.BadRequest(new { error = "data must be a JSON object of the form's fields." });
                var form = await FormStore.Instance.GetFormStatusAsync(formId);
                if (form is null)
                    return Results.NotFound(new { error = "Form not found." });
                // An expired form, or one that holds its maxSubmissions, takes no more.
                if (JsonSerializer.SerializeToElement(form).GetProperty("status").GetString() == "closed")
                    return Results.Conflict(new { error = "The form is closed." });
                var submissionId = await FormStore.Instance.SaveSubmissionAsync(formId, submission.Data.GetRawText(), submission.SubmitterName);
                return Results.Ok(new { submissionId, formId, ok = true });
            });
        }
    }
}
