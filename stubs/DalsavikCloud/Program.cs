// Stand-in for the Dalsavik cloud control plane (the Dalsavik.Landing / Dalsavik.Cloud.Server hosts,
// which are not in this tree). A plain ASP.NET Core program over the project's own cloud parts:
// 069 data on MariaDB, Identity, 062's engine catalog and 001's services. Each endpoint in
// CloudEndpoints.cs and CloudServiceEndpoints.cs hands the request to the 001 service that does
// the work; the licence rules (Pending until an admin approves, expiry, renewal, plan change,
// agent caps) are the services' own.
using Dalsavik.Stubs.DalsavikCloud;

var app = await DalsavikCloudHost.BuildAsync(args);
await app.RunAsync();
