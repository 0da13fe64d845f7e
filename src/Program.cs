// Serves the app's controllers and sets the default (unnamed) HttpClient's base address from the
// ErandevuUrl setting.
var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddHttpClient(string.Empty, client =>
    client.BaseAddress = new Uri(builder.Configuration["ErandevuUrl"]));

var app = builder.Build();

app.MapControllers();

app.Run();
