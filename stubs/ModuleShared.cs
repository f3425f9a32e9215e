// Stand-in for ModuleShared, the SDK of the panel (AMP) that loads this plugin. The SDK is not served anywhere,
// so this file holds only the members that the plugin calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using m.Http;

namespace ModuleShared
{
    public abstract class WebMethodsBase
    {
    }

    public abstract class AMPPlugin
    {
        public abstract void Init(out WebMethodsBase APIMethods);

        public virtual void PostInit()
        {
        }

        public virtual bool HasFrontendContent => false;

        public virtual IEnumerable<SettingStore> SettingStores => Enumerable.Empty<SettingStore>();
    }

    public abstract class SettingStore
    {
    }

    public abstract class SettingSectionStore
    {
    }

    public enum SupportedOS
    {
        Windows,
        Linux
    }

    public class ActionResult
    {
        public bool Status { get; protected set; }

        public string Reason { get; protected set; }

        public ActionResult(bool Status, string Reason = null)
        {
            this.Status = Status;
            this.Reason = Reason;
        }

        public static ActionResult Success => new ActionResult(true);

        public static ActionResult Failure => new ActionResult(false);

        public static ActionResult AccessDenied => new ActionResult(false, "Access denied.");

        public static ActionResult FailureReason(string Reason) => new ActionResult(false, Reason);

        public static ActionResult AccessDeniedReason(string Reason) => new ActionResult(false, $"Access denied: {Reason}");

        public static implicit operator ActionResult(bool Status) => new ActionResult(Status);

        public static implicit operator ActionResult(Exception Error) => new ActionResult(false, Error.Message);
    }

    public class ActionResult<T> : ActionResult
    {
        public T Result { get; }

        public ActionResult(bool Status, T Result, string Reason = null) : base(Status, Reason)
        {
            this.Result = Result;
        }

        public static new ActionResult<T> Success(T Result) => new ActionResult<T>(true, Result);

        public static new ActionResult<T> FailureReason(string Reason) => new ActionResult<T>(false, default, Reason);

        public static implicit operator ActionResult<T>(T Result) => Success(Result);
    }

    public enum TaskState
    {
        Running,
        Completed,
        Failed
    }

    public class RunningTask : ActionResult
    {
        private readonly TaskCompletionSource _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _progressPercent;

        public RunningTask() : base(true)
        {
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public TaskState State { get; private set; } = TaskState.Running;

        public event EventHandler<EventArgs> ProgressChanged;

        public int ProgressPercent
        {
            get => _progressPercent;
            set
            {
                _progressPercent = value;
                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Ends the task once; a later call changes nothing.</summary>
        public void End(TaskState State, string Reason = null)
        {
            lock (_completion)
            {
                if (_completion.Task.IsCompleted)
                    return;
                this.State = State;
                this.Status = State == TaskState.Completed;
                this.Reason = Reason;
                _completion.SetResult();
            }
        }

        public Task WaitForCompletionAsync() => _completion.Task;
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string Name, string Description);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethodAttribute : Attribute
    {
        public JSONMethodAttribute()
        {
        }

        public JSONMethodAttribute(string Description, string ReturnDescription)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RequiresPermissions : Attribute
    {
        public RequiresPermissions(object Permission)
        {
            this.Permission = (Enum)Permission;
        }

        public Enum Permission { get; }

        /// <summary>
        /// The node of a permission is its enum's name less "Permissions", a dot and its value, e.g. FileManager.BrowseFiles.
        /// A node grants, the same node behind '-' denies (denial wins), a trailing '*' covers all below it; none of them gives null.
        /// </summary>
        public static bool? CalculatePermissionState(Enum Permission, IEnumerable<string> Nodes)
        {
            var node = $"{Permission.GetType().Name.Replace("Permissions", "")}.{Permission}";
            bool Covers(string Granted) => Granted == node || (Granted.EndsWith("*") && node.StartsWith(Granted.TrimEnd('*')));
            if (Nodes.Any(n => n.StartsWith("-") && Covers(n.Substring(1))))
                return false;
            if (Nodes.Any(Covers))
                return true;
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class OptionalPermissionsAttribute : Attribute
    {
        public OptionalPermissionsAttribute(object Permission)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class NotNullOrEmptyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ParameterDescriptionAttribute : Attribute
    {
        public ParameterDescriptionAttribute(string Description)
        {
        }
    }

    // The setting attributes below describe a setting to the panel's settings page, which isn't had here.
    [AttributeUsage(AttributeTargets.Field)]
    public class WebSettingAttribute : Attribute
    {
        public WebSettingAttribute(string Name, string Description)
        {
        }

        public WebSettingAttribute(string Name, string Description, bool RequiresRestart, string Suffix, string Tag, string Placeholder,
            bool Hidden, string EnumValues, string Pattern, string Category)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class DictionaryExtendedAttributesAttribute : Attribute
    {
        public DictionaryExtendedAttributesAttribute(string KeyName, string ValueName, string KeyPlaceholder, string ValuePlaceholder)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ProvisionSettingAttribute : Attribute
    {
        public ProvisionSettingAttribute(string Name, string Type, object Default, string Description = null, string Format = null)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RelatedSettingAttribute : Attribute
    {
        public RelatedSettingAttribute(string SettingName)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StoreEncryptedAttribute : Attribute
    {
        public StoreEncryptedAttribute(bool Encrypted)
        {
        }
    }

    public interface IWebSession
    {
        Guid SessionID { get; }

        string Username { get; }

        string Source { get; }

        List<string> Permissions { get; }

        IHttpRequest OriginRequest { get; }

        bool HasPermission(Enum Permission);

        bool? PermissionState(Enum Permission);

        void UpdateLastActivity();
    }

    public static class AMPSession
    {
        private static readonly AsyncLocal<IWebSession> _current = new AsyncLocal<IWebSession>();

        /// <summary>The session that the current call runs for.</summary>
        public static IWebSession Current
        {
            get => _current.Value;
            set => _current.Value = value;
        }
    }

    public interface ILogger
    {
        void Info(string Message);

        void Notice(string Message);

        void Warning(string Message);

        void Error(string Message);

        void Activity(string Message);

        void WriteException(Exception Error);
    }

    public interface IAuditLog
    {
        void AddAuditLogEntry(Enum Event, string Message);
    }

    public interface IConfigSerializer
    {
        T Load<T>(string Name, bool CreateIfMissing) where T : SettingStore, new();

        void Save(SettingStore Store);
    }

    public class CPUInfo
    {
        public string ModelName { get; set; }
    }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }

        string PlatformName { get; }

        CPUInfo CPUInfo { get; }

        string SystemType { get; }
    }

    public interface IApplicationWrapper
    {
        string BaseDirectory { get; }
    }

    public interface IAMPInstanceInfo
    {
        string InstanceName { get; }
    }

    public interface IFeatureManager
    {
        void RegisterFeature<T>(T Feature);
    }

    public interface ISessionInjector
    {
    }

    public interface IWSTransferHandler
    {
        FileInfo GetFile(Uri FilePath, IWebSession Session);

        bool SetFile(Uri FilePath, IWebSession Session, Stream Data);
    }

    public static class Wildcard
    {
        /// <summary>'*' matches any run of characters, '?' any one character; the whole name must match.</summary>
        public static Regex ToRegex(string Pattern)
        {
            return new Regex("^" + Regex.Escape(Pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        }
    }

    public static class Utilities
    {
        private static readonly string[] _sizeUnits = { "B", "KB", "MB", "GB", "TB" };

        public static string GetFriendlyFileSize(double Size, int Decimals = 1)
        {
            int unit = 0;
            for (; Size >= 1024 && unit < _sizeUnits.Length - 1; unit++)
                Size /= 1024;
            return $"{Math.Round(Size, Decimals).ToString(CultureInfo.InvariantCulture)} {_sizeUnits[unit]}";
        }

        /// <summary>Downloads Url into the file at TargetPath, keeping the task's progress; EndTask ends the task with the outcome.</summary>
        public static async Task DownloadFileWithProgressAsync(string Url, string TargetPath, RunningTask Task, bool EndTask, string UserAgent = null)
        {
            try
            {
                using var client = new HttpClient();
                if (UserAgent != null)
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
                using var response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = File.Create(TargetPath))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        total += read;
                        if (length > 0)
                            Task.ProgressPercent = (int)(total * 100 / length.Value);
                    }
                }

                if (EndTask)
                    Task.End(TaskState.Completed);
            }
            catch (Exception ex) when (EndTask)
            {
                Task.End(TaskState.Failed, ex.Message);
            }
        }
    }

    public static class Extensions
    {
        public static TValue ValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> Dictionary, TKey Key, TValue Default)
        {
            return Dictionary.TryGetValue(Key, out var value) ? value : Default;
        }

        public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> Dictionary, TKey Key, TValue Value)
        {
            Dictionary[Key] = Value;
        }

        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> Dictionary, IEnumerable<KeyValuePair<TKey, TValue>> Values)
        {
            foreach (var pair in Values)
                Dictionary.AddOrUpdate(pair.Key, pair.Value);
        }

        public static void UnwrapTask(this Task Task) => Task.GetAwaiter().GetResult();

        public static T UnwrapTask<T>(this Task<T> Task) => Task.GetAwaiter().GetResult();

        public static void BufferedCopyTo(this Stream Source, Stream Destination, int BufferSize = 262144)
        {
            Source.CopyTo(Destination, BufferSize);
        }

        /// <summary>Extracts every entry before it returns; an error ends the task as Failed with its reason.</summary>
        public static Task ExtractAllAsync(this Ionic.Zip.ZipFile Zip, string Path, Ionic.Zip.ExtractExistingFileAction Action, RunningTask Task)
        {
            try
            {
                Zip.ExtractAll(Path, Action);
            }
            catch (Exception ex)
            {
                Task.End(TaskState.Failed, ex.Message);
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
