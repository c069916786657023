// The back-office server stand-in: answers the calls of NSRestService. Not working yet (see the start issue).
using Microsoft.AspNetCore.Builder;

var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/", () => "teltaRia server stand-in: not working yet");
app.Run();
