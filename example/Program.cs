// The host's part: registers the module and the host's services, and shows the module's components.
using DalnicniZnamkyApi;
using Elvavex.Web;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddControllers();
builder.Services.AddDalnicniZnamky(options => builder.Configuration.GetSection("RemoteApi").Bind(options));
builder.Services.AddElvavexHost(builder.Configuration["Site:Language"]);

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapControllers();
app.MapRazorComponents<Example.App>().AddInteractiveServerRenderMode();
app.Run();
