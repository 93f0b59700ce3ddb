/*
 * Gives each test its own application, built from an in-memory configuration, with helpers to
 * resolve services, insert users and create devices through DeviceManager. SMS text reaches the
 * tests through logging: a logger provider added to the services keeps every message that begins
 * "SMS to ". LastCode then takes the six-digit code from the newest such line for a phone number.
 */
using System.Text.RegularExpressions;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Identity;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.IdentityDevice.Devices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

/// <summary>
/// Starts the application from IdentityDeviceDomainModule with an in-memory configuration, and keeps
/// the SMS lines that the SMS stand-in logs.
/// </summary>
public sealed class TestApplication : IDisposable
{
    private readonly VcpApplication _application;
    private readonly SmsLog _smsLog = new();

    public IServiceProvider Services => _application.ServiceProvider;

    public TestApplication(Dictionary<string, string> settings = null, Action<IServiceCollection> configureServices = null)
    {
        // A null settings dictionary becomes an empty one, so the module runs on its defaults.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new()).Build();
        _application = VcpApplication.Create<IdentityDeviceDomainModule>(configuration, services =>
        {
            // Once registered as a logger provider, the log receives every log message, and Log
            // keeps only the SMS lines.
            services.AddSingleton<ILoggerProvider>(_smsLog);
            configureServices?.Invoke(services);
        });
    }

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// Every user shares this default phone number, which LastCode also uses by default.
    /// </summary>
    public async Task<Guid> AddUserAsync(string phoneNumber = "+15550100")
    {
        var user = await Get<IRepository<IdentityUser, Guid>>().InsertAsync(new IdentityUser(Guid.NewGuid(), phoneNumber));
        return user.Id;
    }

    public Task<Device> CreateDeviceAsync(Guid userId, string deviceId, bool isActive = true, string name = "Test phone",
                                          DeviceType type = DeviceType.Android, string apnToken = null)
    {
        // OS and model are fixed, and the argument after isActive is null for every device made
        // here.
        return Get<DeviceManager>().CreateAsync(userId, deviceId, name, "Android 15", "Pixel", type, isActive, null, apnToken);
    }

    public List<string> SmsLines => _smsLog.Lines;

    /// <summary>The code in the last SMS sent to the number.</summary>
    public string LastCode(string phoneNumber = "+15550100")
    {
        // Last throws if no SMS has gone to the number yet. The word-bounded \d{6} takes the first
        // standalone six-digit run in that line.
        var line = _smsLog.Lines.Last(l => l.StartsWith($"SMS to {phoneNumber}: "));
        return Regex.Match(line, @"\b\d{6}\b").Value;
    }

    public void Dispose() => _application.Dispose();

    private sealed class SmsLog : ILoggerProvider, ILogger
    {
        public List<string> Lines { get; } = new();

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var message = formatter(state, exception);
            if (message.StartsWith("SMS to "))
            {
                // Log can be called from several threads at once, so additions to the list are
                // made one at a time.
                lock (Lines)
                {
                    Lines.Add(message);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

/// <summary>Keeps the events of type T that reach the distributed event bus.</summary>
public sealed class EventRecorder<T> : IDistributedEventHandler<T>
{
    public List<T> Events { get; } = new();

    /// <summary>
    /// Events are kept in the order the bus calls the handler.
    /// </summary>
    public Task HandleEventAsync(T eventData)
    {
        Events.Add(eventData);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a configureServices callback that registers this one instance as the singleton
    /// handler, so the test keeps a reference to what it records.
    /// </summary>
    public static Action<IServiceCollection> Register(EventRecorder<T> recorder) =>
        services => services.AddSingleton<IDistributedEventHandler<T>>(recorder);
}
