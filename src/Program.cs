/*
 * Create registers services before Build; ConfigurePipeline runs after Build and before Run starts
 * the runtime.
 */
using FendaVia.Em2s.Runtime;

var builder = WebApplication.CreateBuilder(args);
var runtime = Em2sRuntime.Create(builder);
var app = builder.Build();
runtime.ConfigurePipeline(app);
app.Run();
