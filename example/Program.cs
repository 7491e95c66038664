// Nümunə host: Bridge müştərisi, e-imza nişanı marşrutu və imzalı webhook marşrutu.
using Jalnonia.Bridge;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddJalnoniaBridge(o => builder.Configuration.GetSection("Bridge").Bind(o));
var app = builder.Build();

// X-Fin başlığı daxil olmuş istifadəçinin FİN-ini əvəz edir.
app.MapJalnoniaEsdToken("/esd/token", ctx => ctx.Request.Headers["X-Fin"].ToString());
app.MapJalnoniaBridgeWebhook("/bridge/webhook", app.Configuration["Bridge:WebhookSecret"] ?? "", (e, _) =>
{
    app.Logger.LogInformation("Bridge hadisəsi: id={Id} topic={Topic} subject={Subject}", e.Id, e.Topic, e.Subject);
    return Task.CompletedTask;
});

app.Run();
