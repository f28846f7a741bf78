// STAND-IN: the part of the Microsoft Graph SDK v4 that CloudProviders calls (its Microsoft.Graph.Core
// 2.x is not served here). Requests are real HTTP to the base URL given to GraphServiceClient, and the
// IAuthenticationProvider is called on each one.
using System.Text;
using System.Text.Json;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class GraphServiceClient
    {
        static readonly HttpClient Http = new();
        internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
        }

        public string BaseUrl { get; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public UserRequestBuilder Me => new(BaseUrl + "/me", this);

        /// <summary>
        /// Sends one authenticated request and reads its JSON answer; a status other than success throws.
        /// </summary>
        internal async Task<T> SendAsync<T>(HttpMethod method, string url, object body = null)
        {
            using var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            await AuthenticationProvider.AuthenticateRequestAsync(request);
            // Each request goes out once over a plain HttpClient. The SDK's default handler chain
            // also retries throttled and unavailable responses, which this stub does not.
            using var response = await Http.SendAsync(request);
            // A failed status throws HttpRequestException here, whereas the SDK throws
            // ServiceException carrying the Graph error.
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), Json);
        }
    }

    public class UserRequestBuilder(string requestUrl, GraphServiceClient client)
    {
        public DriveRequestBuilder Drive => new(requestUrl + "/drive", client);
    }

    public class DriveRequestBuilder(string requestUrl, GraphServiceClient client)
    {
        public DriveItemRequestBuilder Root => new(requestUrl + "/root", client);
    }

    public class DriveItemRequestBuilder(string requestUrl, GraphServiceClient client)
    {
        /// <summary>Addresses an item by its path below this one, e.g. root:/Apps/a.txt:</summary>
        public DriveItemRequestBuilder ItemWithPath(string path)
        {
            if (!path.StartsWith("/")) path = "/" + path;
            return new(requestUrl + ":" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)) + ":", client);
        }

        public DriveItemRequest Request() => new(requestUrl, client);
        public DriveItemDeltaRequestBuilder Delta() => new(requestUrl + "/delta", client);
        public DriveItemChildrenCollectionRequestBuilder Children => new(requestUrl + "/children", client);
    }

    public class DriveItemRequest(string requestUrl, GraphServiceClient client)
    {
        public Task<DriveItem> GetAsync() => client.SendAsync<DriveItem>(HttpMethod.Get, requestUrl);
    }

    public class DriveItemChildrenCollectionRequestBuilder(string requestUrl, GraphServiceClient client)
    {
        public DriveItemChildrenCollectionRequest Request() => new(requestUrl, client);
    }

    public class DriveItemChildrenCollectionRequest(string requestUrl, GraphServiceClient client)
    {
        public Task<DriveItem> AddAsync(DriveItem driveItem) => client.SendAsync<DriveItem>(HttpMethod.Post, requestUrl, driveItem);
    }

    public class DriveItemDeltaRequestBuilder(string requestUrl, GraphServiceClient client)
    {
        public DriveItemDeltaRequest Request() => new(requestUrl, client);
    }

    public class DriveItemDeltaRequest(string requestUrl, GraphServiceClient client)
    {
        /// <summary>
        /// Reads one page of a delta; its @odata.nextLink becomes the page's NextPageRequest, and
        /// @odata.deltaLink stays in AdditionalData.
        /// </summary>
        public async Task<IDriveItemDeltaCollectionPage> GetAsync()
        {
            var response = await client.SendAsync<DriveItemDeltaCollectionResponse>(HttpMethod.Get, requestUrl);
            var page = new DriveItemDeltaCollectionPage();
            page.AddRange(response.Value ?? new());
            page.AdditionalData = response.AdditionalData ?? new();
            if (page.AdditionalData.TryGetValue("@odata.nextLink", out var nextLink))
                page.InitializeNextPageRequest(client, nextLink.ToString());
            return page;
        }
    }

    public interface IDriveItemDeltaCollectionPage : IList<DriveItem>
    {
        IList<DriveItem> CurrentPage { get; }
        IDictionary<string, object> AdditionalData { get; }
        DriveItemDeltaRequest NextPageRequest { get; }
    }

    public class DriveItemDeltaCollectionPage : List<DriveItem>, IDriveItemDeltaCollectionPage
    {
        public IList<DriveItem> CurrentPage => this;
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
        public DriveItemDeltaRequest NextPageRequest { get; private set; }

        public void InitializeNextPageRequest(GraphServiceClient client, string nextPageLinkString)
        {
            if (!string.IsNullOrEmpty(nextPageLinkString))
                NextPageRequest = new DriveItemDeltaRequest(nextPageLinkString, client);
        }
    }

    class DriveItemDeltaCollectionResponse
    {
        public List<DriveItem> Value { get; set; }
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, object> AdditionalData { get; set; }
    }
}
