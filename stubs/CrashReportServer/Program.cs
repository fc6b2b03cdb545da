// A stand-in for the crash report Web API that the Send job posts to. It keeps each posted zip
// in received/ of its working directory, so that a send can be checked on this machine.
var app = WebApplication.Create(args);

app.MapPost("/api/crashreport", async (HttpRequest request) =>
{
  if (!request.HasFormContentType)
    return Results.BadRequest();
  var form = await request.ReadFormAsync();
  var file = form.Files["CrashReportFile"];
  if (file == null)
    return Results.BadRequest();

  Directory.CreateDirectory("received");
  // Only the file name is kept, so a name sent with a path cannot write outside received/.
  using (var stream = File.Create(Path.Combine("received", Path.GetFileName(file.FileName))))
    await file.CopyToAsync(stream);
  return Results.Ok();
});

app.Run();
