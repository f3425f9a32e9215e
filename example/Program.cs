// The example host: it does the panel's (AMP's) part for the File Manager plugin and no more. It creates the panel's
// services, loads PluginMain, signs a user in, then serves lines from standard input:
//   MethodName {"Argument": value, ...}   calls that [JSONMethod] of the plugin's API
//   download <path> <local file>           a direct transfer out of the instance folder
//   upload <path> <local file>             a direct transfer into it
// Usage: dotnet run --project example -- <instance folder> <user> <password>   (settings and users.json in the working folder)
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileManagerPlugin;
using GSMyAdmin.Authentication;
using ModuleShared;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: FileManagerHost <instance folder> <user> <password>");
    return 2;
}

var log = new ConsoleLogger();
var features = new FeatureManager();
var auth = new InternalAuthenticationProvider("users.json");
var tasks = new RunningTasksManager(log);
var plugin = new PluginMain(log, new ConfigSerializer("."), new PlatformInfo(), tasks, new ApplicationWrapper(args[0]),
    features, auth, new SessionInjector(), new AMPInstanceInfo(), new ConsoleAuditLog());
plugin.Init(out var api);
plugin.PostInit();

var signIn = auth.Authenticate(null, args[1], args[2], null, false).UnwrapTask();
if (signIn.Result != AuthenticationResult.Success)
{
    Console.Error.WriteLine($"Sign-in failed: {signIn.Result} ({signIn.Reason})");
    return 1;
}

var session = signIn.Session;
AMPSession.Current = session;
var transfers = features.GetFeature<IWSTransferHandler>();

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 2);
    try
    {
        if (parts[0] == "download" || parts[0] == "upload")
        {
            var paths = parts[1].Split(' ', 2);
            var uri = new Uri($"http://localhost/{parts[0]}/{session.SessionID}/{paths[0]}");
            if (parts[0] == "upload")
            {
                using var stream = File.OpenRead(paths[1]);
                Console.WriteLine(transfers.SetFile(uri, session, stream) ? "Uploaded." : "Upload refused.");
                continue;
            }

            var file = transfers.GetFile(uri, session);
            Console.WriteLine(file?.Exists == true ? $"Downloaded {file.CopyTo(paths[1], true).Length} bytes." : "Download refused.");
        }
        else if (parts[0] != "")
        {
            Console.WriteLine(Call(parts[0], parts.Length > 1 ? parts[1] : "{}"));
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine((ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message);
    }
}

// At the end of the input, the running tasks (archives, downloads) finish before the host ends.
lock (tasks.Tasks)
    Task.WaitAll(tasks.Tasks.Select(t => t.WaitForCompletionAsync()).ToArray());
return 0;

// Calls an API method as the panel does: its required permission and non-empty arguments first, then by parameter name.
string Call(string Name, string Json)
{
    var method = api.GetType().GetMethods().FirstOrDefault(m => m.Name == Name && m.GetCustomAttribute<JSONMethodAttribute>() != null);
    if (method == null)
        return $"No such method: {Name}";
    var required = method.GetCustomAttribute<RequiresPermissions>();
    if (required != null && !session.HasPermission(required.Permission))
        return $"Access denied: {Name} requires {required.Permission}.";

    using var arguments = JsonDocument.Parse(Json);
    var parameters = method.GetParameters();
    var values = new object[parameters.Length];
    for (int i = 0; i < parameters.Length; i++)
    {
        var p = parameters[i];
        values[i] = arguments.RootElement.TryGetProperty(p.Name, out var value) ? value.Deserialize(p.ParameterType)
            : p.HasDefaultValue ? p.DefaultValue : throw new ArgumentException($"Missing argument: {p.Name}");
        if (p.GetCustomAttribute<NotNullOrEmptyAttribute>() != null && string.IsNullOrEmpty(values[i]?.ToString()))
            return $"{p.Name} must not be empty.";
    }

    return JsonSerializer.Serialize(method.Invoke(api, values), new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });
}
