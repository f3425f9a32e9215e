// Stand-ins for the panel's (AMP's) own services that it hands to a plugin it loads: plain implementations
// that do their work for real, for the example host and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using m.Http;

namespace ModuleShared
{
    /// <summary>Keeps each setting store in a JSON file named after the store, in its folder.</summary>
    public class ConfigSerializer : IConfigSerializer
    {
        private readonly string _folder;
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new IPAddressConverter() }
        };

        public ConfigSerializer(string Folder)
        {
            _folder = Folder;
        }

        private string PathOf(Type Store) => Path.Combine(_folder, Store.Name + ".json");

        public T Load<T>(string Name, bool CreateIfMissing) where T : SettingStore, new()
        {
            var file = PathOf(typeof(T));
            if (File.Exists(file))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(file), _options);
            var store = new T();
            if (CreateIfMissing)
                Save(store);
            return store;
        }

        public void Save(SettingStore Store)
        {
            File.WriteAllText(PathOf(Store.GetType()), JsonSerializer.Serialize(Store, Store.GetType(), _options));
        }

        private class IPAddressConverter : JsonConverter<IPAddress>
        {
            public override IPAddress Read(ref Utf8JsonReader Reader, Type TypeToConvert, JsonSerializerOptions Options) => IPAddress.Parse(Reader.GetString());

            public override void Write(Utf8JsonWriter Writer, IPAddress Value, JsonSerializerOptions Options) => Writer.WriteStringValue(Value.ToString());
        }
    }

    public class ConsoleLogger : ILogger
    {
        private static void Write(string Level, string Message) => Console.WriteLine($"[{Level}] {Message}");

        public void Info(string Message) => Write("Info", Message);

        public void Notice(string Message) => Write("Notice", Message);

        public void Warning(string Message) => Write("Warning", Message);

        public void Error(string Message) => Write("Error", Message);

        public void Activity(string Message) => Write("Activity", Message);

        public void WriteException(Exception Error) => Write("Exception", $"{Error.GetType().Name}: {Error.Message}");
    }

    public class ConsoleAuditLog : IAuditLog
    {
        public void AddAuditLogEntry(Enum Event, string Message) => Console.WriteLine($"[Audit] {Event}: {Message}");
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        private readonly ILogger _log;

        public RunningTasksManager(ILogger Log)
        {
            _log = Log;
        }

        /// <summary>Every task made, running or ended.</summary>
        public List<RunningTask> Tasks { get; } = new List<RunningTask>();

        public RunningTask CreateTask(string Name, string Description)
        {
            var task = new RunningTask { Name = Name, Description = Description };
            lock (Tasks)
                Tasks.Add(task);
            task.WaitForCompletionAsync().ContinueWith(_ =>
                _log.Info($"Task '{Name}' ({Description}) ended: {task.State}{(task.Reason == null ? "" : $" ({task.Reason})")}"));
            return task;
        }
    }

    /// <summary>Keeps each registered feature by its type.</summary>
    public class FeatureManager : IFeatureManager
    {
        private readonly Dictionary<Type, object> _features = new Dictionary<Type, object>();

        public void RegisterFeature<T>(T Feature) => _features[typeof(T)] = Feature;

        public T GetFeature<T>() => (T)_features.ValueOrDefault(typeof(T), null);
    }

    public class PlatformInfo : IPlatformInfo
    {
        public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;

        public string PlatformName => RuntimeInformation.OSDescription;

        public CPUInfo CPUInfo { get; } = new CPUInfo
        {
            ModelName = (File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim() : null)
                ?? RuntimeInformation.ProcessArchitecture.ToString()
        };

        public string SystemType => RuntimeInformation.OSArchitecture.ToString();
    }

    public class ApplicationWrapper : IApplicationWrapper
    {
        public ApplicationWrapper(string BaseDirectory)
        {
            this.BaseDirectory = BaseDirectory;
        }

        public string BaseDirectory { get; }
    }

    public class AMPInstanceInfo : IAMPInstanceInfo
    {
        public string InstanceName { get; set; } = Environment.MachineName;
    }

    public class SessionInjector : ISessionInjector
    {
    }

    public class WebSession : IWebSession
    {
        public Guid SessionID { get; } = Guid.NewGuid();

        public string Username { get; set; }

        public string Source { get; set; }

        public List<string> Permissions { get; set; } = new List<string>();

        public IHttpRequest OriginRequest { get; set; }

        public DateTime LastActivity { get; private set; } = DateTime.UtcNow;

        public bool? PermissionState(Enum Permission) => RequiresPermissions.CalculatePermissionState(Permission, Permissions);

        public bool HasPermission(Enum Permission) => PermissionState(Permission) == true;

        public void UpdateLastActivity() => LastActivity = DateTime.UtcNow;
    }
}
