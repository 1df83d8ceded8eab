/*
 * Wraps the cloud backend's REST endpoints for projects, project users, subscriptions, account
 * checks, attachment migrations and template deletes. Each public call first fetches a bearer
 * token from the token provider, then builds a URL by appending an endpoint path to ServiceUri. It
 * sends the request through the one shared HttpClient and maps the status code to a return value
 * or an exception. Every call except GetProjects needs a licensed token; GetProjects falls back to
 * an unlicensed token so unlicensed users can still list projects. Bodies go both ways as JSON via
 * Newtonsoft, and many failures are logged before being thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.DataSync.Exceptions;
using Microsoft.Datasync.Client.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using SQLite;

namespace DorneBex.DataSync;

public class CloudProjectManager : ICloudProjectManager
{
    /// <summary>
    /// Shared by every call for the lifetime of this manager; each call builds a new request
    /// message, so the only state held on the client is its default headers.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Never null: the constructor substitutes a no-op logger when none is injected, so logging
    /// calls need no null checks.
    /// </summary>
    private readonly ILogger _logger;
    private readonly IAuthorizationTokenProvider _authorizationTokenProvider;

    /// <summary>
    /// Shown by CreateProject for failure codes it has no specific text for, and for network
    /// failures, where no status code is available.
    /// </summary>
    private const string CreateProjectDefaultErrorMessage =
        "Failed to create the project in the cloud. Please check your internet connection and try again. If no internet is available please create a local project and switch it to a cloud one when internet becomes available.";

    /// <summary>
    /// Builds its own client with the protocol version header; the internal overload takes a client
    /// as given, so a supplied client must already carry any headers the backend needs.
    /// </summary>
    public CloudProjectManager(IAuthorizationTokenProvider authorizationTokenProvider, ILogger<CloudProjectManager>? logger)
        : this(authorizationTokenProvider, logger, CreateDefaultHttpClient())
    {
    }

    internal CloudProjectManager(IAuthorizationTokenProvider authorizationTokenProvider, ILogger<CloudProjectManager>? logger, HttpClient httpClient)
    {
        _httpClient = httpClient;
        _authorizationTokenProvider = authorizationTokenProvider;
        _logger = logger ?? NullLogger<CloudProjectManager>.Instance;
    }

    /// <summary>
    /// The ZUMO-API-VERSION default header goes out on every request this client sends, including
    /// those built by the helper below.
    /// </summary>
    private static HttpClient CreateDefaultHttpClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.Add("ZUMO-API-VERSION", "3.0.0");
        return client;
    }
    /// <summary>
    /// Read from the provider on each access rather than cached, so every URL follows the
    /// provider's current backend. Paths are appended with no separator, so the backend URI must
    /// end in a slash: a base ending in /api/ plus Projects gives /api/Projects.
    /// </summary>
    public Uri ServiceUri => _authorizationTokenProvider.BackendUri;

    /// <summary>
    /// Returns null on 404 and the parsed summary on success, and throws otherwise:
    /// AuthenticationException on 401 and HttpRequestException for other failures. The token is
    /// fetched outside the try, so token errors propagate without this method's log entry.
    /// </summary>
    public async Task<CloudProjectSummary?> GetProject(string projectId)
    {
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();
        try
        {
            var url = $"{ServiceUri}{"Projects"}/{projectId}";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);
            using var response = await _httpClient.SendAsync(request);

            // Checked before the body is read because a missing project is an expected answer, not
            // an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                //Project not in cloud
                return null;
            }
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning($"Failed to deserialize cloud project summary {projectId} from {response.StatusCode}: " + responseContent);

                // The 401 exception is not an HttpRequestException, so it skips the catch below
                // and is logged only once.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new AuthenticationException("User account not authorized to check project info. You may need to sign in again.");
                }
                // The request succeeded but the server didn't return a success response
                throw new HttpRequestException($"Failed to fetch cloud project information: {response.StatusCode}. Try again later or contact support if the problem persists.");
            }
            // A success body of JSON null deserializes to null, which callers cannot tell apart
            // from a 404.
            return JsonConvert.DeserializeObject<CloudProjectSummary>(responseContent);
        }
        catch (HttpRequestException e)
        {
            // Catches both the HttpRequestException thrown just above and transport failures from
            // SendAsync, logs them with the project id and rethrows them unchanged.
            _logger.LogWarning(e, "Failed to get info for cloud project " + projectId);
            throw;
        }
    }

    /// <summary>
    /// Picks a token in two stages: first a licensed token fetched without retries, then an
    /// unlicensed one if the first stage yields nothing. A user who is not logged in gets an empty
    /// list from either stage. Other token failures at the first stage fall through to the second,
    /// and a failure at the second throws GetProjectsException.
    /// </summary>
    public async Task<IReadOnlyList<CloudStorageInfo>> GetProjects()
    {
        string? authorizationToken = null;
        try
        {
            // First we'll try with no back off policy because we're concerned mostly with the
            // case where the user is offline and we want to check what we have locally, in which
            // case, the retry policy causes us to wait unnecessarily
            authorizationToken = await _authorizationTokenProvider.GetLicensedToken(new ResilienceOptions(0, 0, 0, 0));
        }
        catch (AuthorizationTokenNotAvailableException e)
        {
            _logger.LogWarning(e, "Failed to get a licensed token");
            if (e.UserNotLoggedIn)
            {
                // The user is not logged in so we can't get any cloud projects
                return Array.Empty<CloudStorageInfo>();
            }
        }
        // Reached when the licensed fetch threw for a logged-in user or produced no token.
        if (authorizationToken == null)
        {
            // The user is not licensed so we'll get the unlicensed token to fetch the 
            // projects they can see with it.
            try
            {
                authorizationToken = await _authorizationTokenProvider.GetUnlicensedToken();
            }
            catch (AuthorizationTokenNotAvailableException e)
            {
                _logger.LogWarning("Failed to get an unlicensed token");
                if (e.UserNotLoggedIn)
                {
                    // The user is not logged in so we can't get any cloud projects
                    return Array.Empty<CloudStorageInfo>();
                }
            }
            // Reached when the unlicensed fetch also failed for a logged-in user or returned
            // nothing, leaving no token to send.
            if (authorizationToken == null)
            {
                throw new GetProjectsException("Unlicensed token is unavailable even though user IS logged in");
            }
        }
        
        try
        {
            var url = $"{ServiceUri}{"Projects"}";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authorizationToken);
            _logger.LogDebug("Fetching cloud projects from " + url);
            using var response = await _httpClient.SendAsync(request);
            // Any non-success status throws HttpRequestException here; whether it is wrapped
            // depends on the network check in the catch filter below.
            response.EnsureSuccessStatusCode();
            var responseContent = await response.Content.ReadAsStringAsync();
            var userProjects = JsonConvert.DeserializeObject<List<CloudProjectUserInformation>>(responseContent);
            var projects = new List<CloudStorageInfo>();
            // A body of JSON null yields a null list and an empty result, not an error.
            if (userProjects != null)
            {
                foreach (var cloudProjectUserInformation in userProjects)
                {
                    // Entries without project details or an id are skipped, because
                    // CreateCloudStorageInfo reads ProjectDetails without a null check.
                    if (string.IsNullOrEmpty(cloudProjectUserInformation.ProjectDetails?.Id))
                    {
                        _logger.LogWarning("Failed to deserialize project details for cloud project");
                        continue;
                    }
                    projects.Add(CreateCloudStorageInfo(cloudProjectUserInformation));
                }
                // Partial failures are tolerated but total failure is not: with 3 entries of which
                // 1 is unreadable, 2 projects come back; with 2 entries that are both unreadable,
                // this throws with the raw body attached as a FormatException.
                if(userProjects.Count > 0 && projects.Count < 1)
                {
                    var message = "Failed to deserialize cloud projects from response:\n" + responseContent;
                    _logger.LogWarning(message);
                    throw new GetProjectsException("Failed to fetch cloud projects. Ensure application is up to date and compatible with cloud server.", 
                        new FormatException(message));
                }
            }
            else
            {
                _logger.LogDebug("No cloud projects");
            }

            return projects;
        }
        catch (Exception e) when (e.IsNetworkException())
        {
            // No internet won't stop us from listing projects that are local
            _logger.LogWarning(e, "Failed to get projects in the cloud - downgraded from Error as this is a network-related issue");
            // Only exceptions that IsNetworkException classifies as network-related are wrapped in
            // GetProjectsException; all others propagate as thrown.
            throw new GetProjectsException("Http exception thrown", e);
        }
    }

    /// <summary>
    /// Builds the request with the licensed-token helper and puts projectId into the query string
    /// as given. Returns quietly on any 2xx, throws MasterTemplateInUseException for a recognised
    /// template conflict, and throws HttpRequestException for every other failure.
    /// </summary>
    public async Task DeleteProject(string projectId)
    {
        _logger.LogWarning("Deleting cloud project. ID: " + projectId);
        var request = await CreateRequestMessage("Project/Delete" + "?projectId=" + projectId, HttpMethod.Delete);
        using var response = await _httpClient.SendAsync(request);

        // A 409 carrying a MasterTemplateInUseResponse body tells us this delete was rejected by
        // the server because the project is a master template that still has consumers. Translate
        // that shape into a typed exception. Other 409s (and 409s with a non-JSON body) fall through
        // to the generic EnsureSuccessStatusCode below.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var conflictContent = await response.Content.ReadAsStringAsync();
            MasterTemplateInUseResponse? inUse = null;
            try
            {
                inUse = JsonConvert.DeserializeObject<MasterTemplateInUseResponse>(conflictContent);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Received a 409 deleting cloud project " + projectId +
                                       " with a body that isn't a MasterTemplateInUseResponse");
            }
            // A 409 body that parses as JSON but has no ConsumerProjectNames also falls through to
            // the generic failure below.
            if (inUse?.ConsumerProjectNames != null)
            {
                _logger.LogWarning($"Cannot delete master template {projectId}: referenced by " +
                                   $"{inUse.ConsumerCount} consumer project(s)");
                throw new MasterTemplateInUseException(inUse.ConsumerCount, inUse.ConsumerProjectNames);
            }
        }
        response.EnsureSuccessStatusCode();
        _logger.LogInformation("Deleted cloud project ID " + projectId);
    }

    /// <summary>
    /// Posts the serialized request with a licensed token; any non-success status throws
    /// HttpRequestException without the response body being read or logged.
    /// </summary>
    public async Task EditUserRole(EditProjectUserRoleRequest editProjectUserRoleRequest)
    {
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();
        
        var url = $"{ServiceUri}{"ProjectUser/EditRole"}";

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);

        var userRoleRequestContent = JsonConvert.SerializeObject(editProjectUserRoleRequest);
        _logger.LogDebug("Sending edit user role request:\n" + userRoleRequestContent);
        request.Content = new StringContent(userRoleRequestContent, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends the project and user ids as a JSON body on a DELETE request instead of in the URL. On
    /// failure the server's body is logged first, because EnsureSuccessStatusCode then throws
    /// without it.
    /// </summary>
    public async Task RevokeUserFromProject(string projectId, string projectUserId)
    {
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();

        var url = $"{ServiceUri}{"ProjectUser/Delete"}";

        var request = new HttpRequestMessage(HttpMethod.Delete, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);

        var revokeProjectContent = JsonConvert.SerializeObject(new DeleteProjectUserRequest(projectId, projectUserId));
        _logger.LogDebug("Sending delete project user request\n" + revokeProjectContent);
        request.Content = new StringContent(revokeProjectContent, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await response.Content.ReadAsStringAsync();

            _logger.LogWarning($"Failed to revoke user {projectUserId} from project {projectId}:\n{errorMessage}");
        }

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Throws HttpRequestException on a non-success status and FormatException when the body
    /// deserializes to null; an empty JSON array yields an empty collection.
    /// </summary>
    public async Task<ICollection<CloudProjectUser>> GetProjectUsers(string projectId)
    {
        var request = await CreateRequestMessage("Project/Users" + "?projectId=" + projectId, HttpMethod.Get);
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var responseContent = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<List<CloudProjectUser>>(responseContent) ?? throw new FormatException("Failed to deserialize project user response:\n" + responseContent);
    }

    /// <summary>
    /// CreateRequestMessage serializes the request body; any non-success status throws
    /// HttpRequestException.
    /// </summary>
    public async Task EditProjectDetails(EditProjectRequest editRequest)
    {
        _logger.LogInformation($"Editing project details ({editRequest.EditType}) for {editRequest.ProjectId}");
        var request = await CreateRequestMessage("Project/Edit", HttpMethod.Post, editRequest); 
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    
    /// <summary>
    /// Shared builder that always attaches a licensed token, so callers that use it cannot fall
    /// back to an unlicensed one.
    /// </summary>
    private async Task<HttpRequestMessage> CreateRequestMessage(string endpoint, HttpMethod method, object? requestContent = null)
    {
        
        var licensedToken = await _authorizationTokenProvider.GetLicensedToken();
        var url = $"{ServiceUri}{endpoint}";
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", licensedToken);
        if (requestContent != null)
        {
            // A string is sent verbatim, so callers can pass JSON they serialized themselves
            // without it being quoted a second time; any other object is serialized here.
            var content = (requestContent as string) ?? JsonConvert.SerializeObject(requestContent);
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");
        }

        return request;
    }

    /// <summary>
    /// Every failure surfaces as CreateCloudProjectException carrying a user-facing message, the
    /// status code and the raw server body.
    /// </summary>
    public async Task CreateProject(CreateProjectRequest createProjectRequest)
    {
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();
        try
        {
            var url = $"{ServiceUri}{"Projects/Add"}";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);
            var data = JsonConvert.SerializeObject(createProjectRequest); 
            request.Content = new StringContent(data, Encoding.UTF8, "application/json");
 
            using var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                // Maps the status to text for the user: a 409, for example, means the project id
                // already exists, while a 400 or 404 gets the default message.
                var errorMessage = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "There seems to be an issue with your license. Please sign out and sign back in again.",
                    HttpStatusCode.Forbidden => "Your license doesn't have the necessary permissions to create a cloud project.",
                    HttpStatusCode.InternalServerError or HttpStatusCode.ServiceUnavailable => "The cloud server is unavailable. Please try again later. Contact support if the problem persists.",
                    HttpStatusCode.Conflict => "A project matching this ID already exists in the cloud",
                    _ => CreateProjectDefaultErrorMessage,
                };
                _logger.LogWarning($"Failed to create project in the cloud with response: {response.StatusCode} {responseContent}");
                throw new CreateCloudProjectException(errorMessage, response.StatusCode, responseContent);
            }
            _logger.LogInformation("Created cloud project " + createProjectRequest.Id);
        }
        catch (Exception e) when (e.IsNetworkException())
        {
            _logger.LogWarning(e, "Failed to create project in the cloud");
            // A network failure has no HTTP status, so BadRequest is passed as the code and the
            // exception message is passed where the response body would go.
            throw new CreateCloudProjectException(CreateProjectDefaultErrorMessage, HttpStatusCode.BadRequest, e.Message);
        }
    }

    /// <summary>
    /// Posts an anonymous object, which Newtonsoft serializes with the property names ProjectId,
    /// Email and Role; a failure throws HttpRequestException.
    /// </summary>
    public async Task AddUserToProject(string projectId, string email, string role)
    {
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();
        var addUserRequest = new
        {
            ProjectId = projectId,
            Email = email,
            Role = role
        };
        var url = $"{ServiceUri}{"ProjectUser/Add"}";

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);

        var content = JsonConvert.SerializeObject(addUserRequest);
        request.Content = new StringContent(content, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts a ChangeProjectSubscriptionRequest to the ProjectSubscription endpoint; a non-success
    /// status throws HttpRequestException.
    /// </summary>
    public async Task ChangeProjectSubscription(string projectId, string subscriptionId)
    {
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();
        var projectSubscriptionRequest = new ChangeProjectSubscriptionRequest(projectId, subscriptionId);
        var url = $"{ServiceUri}{"ProjectSubscription"}";

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);

        var content = JsonConvert.SerializeObject(projectSubscriptionRequest);
        request.Content = new StringContent(content, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Takes its answer from the response body alone. The email is lowercased with the invariant
    /// culture and URL-encoded before it is sent, and the body must parse as a boolean.
    /// </summary>
    public async Task<bool> CheckIfUserHasACloudAccount(string userEmail)
    {
        // Get the access token
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();

        var url = $"{ServiceUri}{"UserAccountCheck"}?userEmail={System.Web.HttpUtility.UrlEncode(userEmail.ToLowerInvariant())}";

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);
        
        try
        {
            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();
            
            // bool.TryParse accepts true or false in any letter case, with surrounding whitespace;
            // anything else, including an error page, becomes CloudAccountCheckException with the
            // status and body.
            if (bool.TryParse(responseBody, out var doesAccountExist))
            {
                return doesAccountExist;
            }
            else
            {
                throw new CloudAccountCheckException(response.StatusCode, responseBody);
            }
        }
        catch (HttpRequestException e)
        {
            // Transport failures are wrapped as well, so callers see the same exception type for
            // transport and content failures.
            throw new CloudAccountCheckException(e);
        }
    }
    

    /// <summary>
    /// Check the status of the migration of existing attachments to v2 cloud projects
    /// </summary>
    /// <param name="projectId">The UUID of the cloud project id</param>
    /// <returns>An Attachment Migration Entity with the status of the migration for the given projectId</returns>
    /// <exception cref="CloudAccountCheckException">If the request did not succeed instead of throwing a new exception type we're re-using this one</exception>
    public async Task<AttachmentMigrationEntity?> CheckMigrationStatus(string projectId)
    {
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();

        var url = $"{ServiceUri}{"AttachmentMigrations"}?projectId={System.Web.HttpUtility.UrlEncode(projectId)}";

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);
        
        try
        {
            // An error status throws the declared exception, and a success body that is not
            // valid JSON throws a JsonException instead of the declared exception.
            var response = await _httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new CloudAccountCheckException(response.StatusCode, responseBody);
            }

            // A body of JSON null returns null, meaning the server sent no migration record for
            // this project.
            return JsonConvert.DeserializeObject<AttachmentMigrationEntity>(responseBody);
        }
        catch (HttpRequestException e)
        {
            throw new CloudAccountCheckException(e);
        }
    }

    /// <summary>
    /// Called only from GetProjects after the check on ProjectDetails and its Id, so project is
    /// non-null here. ServiceUri comes from this manager, not from the response, tagging each
    /// project with the backend it was listed from.
    /// </summary>
    private CloudStorageInfo CreateCloudStorageInfo(CloudProjectUserInformation cloudProjectUserInformation)
    {
        var project = cloudProjectUserInformation.ProjectDetails;
        return new CloudStorageInfo(project.Id, project.Name, project.SubscriptionId, cloudProjectUserInformation.Role,
            project.Color, project.Icon, project.Path, ServiceUri, project.CreatedAt, project.MetaData,
            project.IsMasterTemplate, project.MasterTemplateProjectId, project.MasterTemplateName, project.Location);
    }

    /// <summary>
    /// Preview and cascade share one request path and differ only in endpoint, so both return the
    /// same TemplateDeleteImpact shape.
    /// </summary>
    public Task<TemplateDeleteImpact> PreviewTemplateItemDelete(TemplateDeleteRequest request)
        => SendTemplateDeleteRequest("MasterTemplate/DeletePreview", request);

    public Task<TemplateDeleteImpact> CascadeDeleteTemplateItem(TemplateDeleteRequest request)
        => SendTemplateDeleteRequest("MasterTemplate/DeleteCascade", request);

    /// <summary>
    /// Both failure cases raise CreateCloudProjectException: a 403, for example, yields the message
    /// Template delete request failed (403). A body that deserializes to null also throws instead
    /// of returning null.
    /// </summary>
    private async Task<TemplateDeleteImpact> SendTemplateDeleteRequest(string endpoint, TemplateDeleteRequest request)
    {
        var cloudAccessToken = await _authorizationTokenProvider.GetLicensedToken();
        var url = $"{ServiceUri}{endpoint}";
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
        httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudAccessToken);
        var body = JsonConvert.SerializeObject(request);
        httpRequest.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new CreateCloudProjectException(
                $"Template delete request failed ({(int)response.StatusCode}).",
                response.StatusCode, responseBody);
        }

        var impact = JsonConvert.DeserializeObject<TemplateDeleteImpact>(responseBody);
        if (impact == null)
        {
            throw new CreateCloudProjectException(
                "Template delete response was empty.",
                response.StatusCode, responseBody);
        }
        return impact;
    }
}
