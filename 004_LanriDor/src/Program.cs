using Microsoft.AspNetCore.Authentication.Cookies;
using LanriDor.Web.Internal;
using LanriDor.Web.Internal.GraphQLProvider;
using LanriDor.Web.SGCustomMiddlewares;

// The web server: settings, data protection and localization (AppConfigurationInitializer), cookie
// sign-in, the controllers and the GraphQL admin API; the server itself starts on the first request
// (SGRequestHandler runs SGServerInit).
var builder = WebApplication.CreateBuilder(args);
AppConfigurationInitializer.ConfigureBuilder(builder, args);

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
builder.Services.AddControllers();
GraphQLInitializer.Initialize(builder);

var app = builder.Build();
AppConfigurationInitializer.ConfigureApp(builder, app);

// Buffers the whole response, so it wraps the error handler's answer too.
app.UseResponseSizeMiddleware();
app.UseErrorHandlingMiddleware();
// Initializes the server, resolves the site and moves a request's token into the sign-in cookie,
// before authentication reads it.
app.UseSGRequestHandler();
app.UseSGSession();
app.UseDynamicCorsMiddleware();
app.UseRequestRewriterMiddleware();

StaticFilesInitializer.ConfigureAdminUI(app);
StaticFilesInitializer.ConfigureSwaggerAndHelp(app);
StaticFilesInitializer.ConfigureTEF(app);
StaticFilesInitializer.ConfigurePublicResources(app, app.Configuration);

app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.UseCustomAuthMiddleware();
// Looks at the endpoint routing chose, after the handlers answered.
app.UseDefaultPageFallbackMiddleware();

app.MapControllers();
app.MapGraphQL();

app.Run();
