/*
 * Declares the WordPress connector as static data: an identifier, display metadata, and five
 * capability contracts that each list the settings to collect and the output fields they report.
 * The three authentication settings and the timeout are kept in one shared list and spread into
 * the front of every capability's settings, so each capability asks for them before its own
 * fields. Four shared output dictionaries describe result fields as "type — meaning" text, and
 * post creation and update both point at the same one. The class only describes the connector and
 * sends no requests itself.
 */
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.ECommerce;

/// <summary>
/// WordPress Connector — publish posts, create pages, manage media, and work
/// with the WP ecosystem via REST API v2 and Application Password auth.
/// </summary>
public sealed class WordPressConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Spread with ".." at the head of every capability's Settings, so an edit here reaches all
    /// five capabilities at once. The URL, username and password are required, and the password is
    /// flagged IsSecret. The timeout is optional and its default is the string "15000", read as
    /// 15000 ms (15 seconds) per its label. Defaults are stored as strings even for number-typed
    /// settings.
    /// </summary>
    private static readonly List<SettingDefinition> AuthSettings =
    [
        new() { Name = "siteUrl", Label = "WordPress Site URL", Type = "text", Required = true,
            Placeholder = "https://your-site.com" },
        new() { Name = "username", Label = "Username", Type = "text", Required = true,
            Placeholder = "admin" },
        new() { Name = "appPassword", Label = "Application Password", Type = "password", Required = true,
            IsSecret = true, Placeholder = "xxxx xxxx xxxx xxxx xxxx xxxx (generated in Users → Application Passwords)" },
        new() { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "15000" }
    ];

    /// <summary>
    /// Shared by wp.createPost and wp.updatePost, so a key added or removed here changes the
    /// declared output of both. The values are descriptions held as strings in an object-typed
    /// dictionary, not runtime values. The status text names publish/draft/pending, but update can
    /// also set private.
    /// </summary>
    private static readonly Dictionary<string, object> PostOutputs = new()
    {
        ["postId"]    = "number — WordPress post ID",
        ["title"]     = "string — post title",
        ["slug"]      = "string — URL slug",
        ["status"]    = "string — publish/draft/pending",
        ["link"]      = "string — full URL to the post",
        ["createdAt"] = "string — ISO 8601 creation date",
        ["ok"]        = "boolean — true if operation succeeded"
    };

    /// <summary>
    /// Output schema for wp.listPosts only. By its description, postCount counts the posts in the
    /// returned page, not the site's total. With perPage 10 and page 2 it would describe at most 10
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, object> ListOutputs = new()
    {
        ["posts"]     = "array — list of posts {postId, title, slug, status, link, date}",
        ["postCount"] = "number — number of posts returned",
        ["ok"]        = "boolean — true if listing succeeded"
    };

    /// <summary>
    /// Output schema for wp.uploadMedia. The mediaId it reports is the value the featuredMediaId
    /// setting of wp.createPost asks for, per that setting's placeholder, which chains an upload
    /// step into a post step.
    /// </summary>
    private static readonly Dictionary<string, object> MediaOutputs = new()
    {
        ["mediaId"]   = "number — WordPress media ID",
        ["fileName"]  = "string — uploaded file name",
        ["mediaUrl"]  = "string — URL to the uploaded file",
        ["mimeType"]  = "string — MIME type of the file",
        ["ok"]        = "boolean — true if upload succeeded"
    };

    /// <summary>
    /// Output schema for wp.createPage. It names the id pageId rather than postId. Its status text
    /// lists only publish/draft, which matches the two options the page capability offers.
    /// </summary>
    private static readonly Dictionary<string, object> PageOutputs = new()
    {
        ["pageId"]    = "number — WordPress page ID",
        ["title"]     = "string — page title",
        ["slug"]      = "string — URL slug",
        ["status"]    = "string — publish/draft",
        ["link"]      = "string — full URL to the page",
        ["ok"]        = "boolean — true if page was created"
    };

    /// <summary>
    /// Connector-level identifier. The capability ids below use their own "wp." prefix and do not
    /// embed this string.
    /// </summary>
    public override string ConnectorId => "wordpress";
    public override string DisplayName => "WordPress";
    public override string Icon => "\U0001f4dd";
    /// <summary>
    /// The capabilities repeat this color literal one by one rather than reading this property. A
    /// color change must be made here and in each capability.
    /// </summary>
    public override string Color => "#21759b";
    public override string Description => "Publish blog posts, create pages, and upload media to WordPress sites. Automate content publishing, scheduled posts, and media management. Works with any WordPress site using the REST API v2 and Application Passwords.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// This is an expression-bodied getter around a collection expression, so every read builds a
    /// new list with new contracts and new settings lists. Changing a returned contract does not
    /// affect later reads. wp.listPosts is the one capability marked ReadOnly and IsSideEffectFree,
    /// and the other four are marked WriteRead. Settings with the same name are redeclared in each
    /// capability with their own options: for example, postStatus lacks "pending" for pages, and
    /// only updatePost offers "private".
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // Besides the shared auth settings, only title and content are required here. The
            // declared status default is "draft", so a post is not published unless "publish" is
            // picked. Category and tag ids are taken as comma-separated text such as "1,5,12"
            // rather than as numbers, and this class does not split or check them. In the update
            // and list capabilities that follow, an empty option value stands for "keep current"
            // and "all statuses" respectively. wp.updatePost gives its status no DefaultValue,
            // while wp.listPosts sets "" explicitly.
            CapabilityId = "wp.createPost",
            DisplayName = "WordPress — Create Post",
            Icon = "\U0001f4dd", Color = "#21759b",
            Category = "integration", CapabilityType = CapabilityType.ServiceCall,
            SecurityLevel = SecurityLevel.WriteRead,
            HasInput = true, HasOutput = true,
            Description = "Creates a new blog post on a WordPress site. Supports HTML content, categories, tags, featured image, and draft/publish status. Uses the WP REST API v2 with Application Password authentication.",
            Settings =
            [
                .. AuthSettings,
                new() { Name = "title", Label = "Post Title", Type = "text", Required = true,
                    Placeholder = "My New Blog Post" },
                new() { Name = "content", Label = "Post Content (HTML)", Type = "textarea", Required = true,
                    Placeholder = "<h2>Introduction</h2><p>Your content here...</p>" },
                new() { Name = "excerpt", Label = "Excerpt / Summary", Type = "textarea",
                    Placeholder = "Short summary for the post" },
                new() { Name = "postStatus", Label = "Status", Type = "select", DefaultValue = "draft",
                    Options =
                    [
                        new() { Value = "draft", Label = "Draft" },
                        new() { Value = "publish", Label = "Publish Immediately" },
                        new() { Value = "pending", Label = "Pending Review" }
                    ]
                },
                new() { Name = "categories", Label = "Category IDs (comma-separated)", Type = "text",
                    Placeholder = "1,5,12" },
                new() { Name = "tags", Label = "Tag IDs (comma-separated)", Type = "text",
                    Placeholder = "3,7,15" },
                new() { Name = "featuredMediaId", Label = "Featured Image (Media ID)", Type = "text",
                    Placeholder = "Media ID from Upload Media step" }
            ],
            OutputsSchema = PostOutputs
        },

        new()
        {
            CapabilityId = "wp.updatePost",
            DisplayName = "WordPress — Update Post",
            Icon = "\u270f\ufe0f", Color = "#21759b",
            Category = "integration", CapabilityType = CapabilityType.ServiceCall,
            SecurityLevel = SecurityLevel.WriteRead,
            HasInput = true, HasOutput = true,
            Description = "Updates an existing WordPress post — title, content, status, categories, or tags.",
            Settings =
            [
                .. AuthSettings,
                new() { Name = "postId", Label = "Post ID", Type = "text", Required = true,
                    Placeholder = "Post ID from Create Post or pipeline" },
                new() { Name = "title", Label = "New Title", Type = "text",
                    Placeholder = "Leave empty to keep current title" },
                new() { Name = "content", Label = "New Content (HTML)", Type = "textarea",
                    Placeholder = "Leave empty to keep current content" },
                new() { Name = "postStatus", Label = "New Status", Type = "select",
                    Options =
                    [
                        new() { Value = "", Label = "— Keep Current —" },
                        new() { Value = "draft", Label = "Draft" },
                        new() { Value = "publish", Label = "Published" },
                        new() { Value = "pending", Label = "Pending Review" },
                        new() { Value = "private", Label = "Private" }
                    ]
                }
            ],
            OutputsSchema = PostOutputs
        },

        new()
        {
            CapabilityId = "wp.listPosts",
            DisplayName = "WordPress — List Posts",
            Icon = "\U0001f4cb", Color = "#21759b",
            Category = "integration", CapabilityType = CapabilityType.ServiceCall,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true, HasOutput = true, IsSideEffectFree = true,
            Description = "Lists posts from a WordPress site with optional filtering by status, category, search term, and pagination.",
            Settings =
            [
                .. AuthSettings,
                new() { Name = "filterStatus", Label = "Filter by Status", Type = "select", DefaultValue = "",
                    Options =
                    [
                        new() { Value = "", Label = "— All Statuses —" },
                        new() { Value = "publish", Label = "Published" },
                        new() { Value = "draft", Label = "Draft" },
                        new() { Value = "pending", Label = "Pending" },
                        new() { Value = "private", Label = "Private" }
                    ]
                },
                new() { Name = "search", Label = "Search Text", Type = "text",
                    Placeholder = "Search within post titles and content" },
                new() { Name = "categories", Label = "Filter by Category IDs", Type = "text",
                    Placeholder = "1,5,12" },
                new() { Name = "perPage", Label = "Results Per Page", Type = "number", DefaultValue = "10" },
                new() { Name = "page", Label = "Page Number", Type = "number", DefaultValue = "1" }
            ],
            OutputsSchema = ListOutputs
        },

        new()
        {
            CapabilityId = "wp.uploadMedia",
            DisplayName = "WordPress — Upload Media",
            Icon = "\U0001f5bc\ufe0f", Color = "#21759b",
            Category = "integration", CapabilityType = CapabilityType.ServiceCall,
            SecurityLevel = SecurityLevel.WriteRead,
            HasInput = true, HasOutput = true,
            Description = "Uploads an image or file to the WordPress Media Library. The resulting media ID can be used as a featured image for posts.",
            Settings =
            [
                .. AuthSettings,
                new() { Name = "filePath", Label = "Local File Path", Type = "text", Required = true,
                    Placeholder = "data/images/product-photo.jpg" },
                new() { Name = "altText", Label = "Alt Text", Type = "text",
                    Placeholder = "Description of the image for accessibility" },
                new() { Name = "caption", Label = "Caption", Type = "text",
                    Placeholder = "Optional caption for the media" }
            ],
            OutputsSchema = MediaOutputs
        },

        new()
        {
            CapabilityId = "wp.createPage",
            DisplayName = "WordPress — Create Page",
            Icon = "\U0001f4c4", Color = "#21759b",
            Category = "integration", CapabilityType = CapabilityType.ServiceCall,
            SecurityLevel = SecurityLevel.WriteRead,
            HasInput = true, HasOutput = true,
            Description = "Creates a static page on a WordPress site (e.g. About, Contact, Landing Page). Pages differ from posts — they are not date-based and appear in site navigation.",
            Settings =
            [
                .. AuthSettings,
                new() { Name = "title", Label = "Page Title", Type = "text", Required = true,
                    Placeholder = "About Us" },
                new() { Name = "content", Label = "Page Content (HTML)", Type = "textarea", Required = true,
                    Placeholder = "<h2>Welcome</h2><p>Our company story...</p>" },
                new() { Name = "postStatus", Label = "Status", Type = "select", DefaultValue = "draft",
                    Options =
                    [
                        new() { Value = "draft", Label = "Draft" },
                        new() { Value = "publish", Label = "Publish Immediately" }
                    ]
                },
                new() { Name = "parentPageId", Label = "Parent Page ID", Type = "text",
                    Placeholder = "Leave empty for top-level page" }
            ],
            OutputsSchema = PageOutputs
        }
    ];
}
