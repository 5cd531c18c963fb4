/*
 * Registers the sensor-backed guards so that each one runs as a single shared instance. The
 * generic host starts hosted services in registration order, so the guards start in the order
 * listed. Five guards are also exposed as IStrictModeGuard, and all five start with strict mode
 * off. The hotkey guard is a hosted service only.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using AlvaTo.Common.Events;
using AlvaTo.Service.Guards.Clipboard;
using AlvaTo.Service.Guards.Display;
using AlvaTo.Service.Guards.Hotkey;
using AlvaTo.Service.Guards.RemoteControl;
using AlvaTo.Service.Guards.Usb;
using AlvaTo.Service.Guards.VirtualCamera;
using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.Service.Guards;

/// <summary>
/// SensorBus 기반 6개 감지기(Display/Usb/Clipboard/VirtualCamera/RemoteControl/HotkeyEvent)를 DI 컨테이너에 등록.
/// </summary>
public static class SensorBackedStrictModeGuardServiceCollectionExtensions
{
    public static IServiceCollection AddAlvaToSensorBackedStrictModeGuards(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Every strict guard here starts with initialStrictMode false.
        AddStrictGuard(services, sp => new DisplayGuard(
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<ILogger>(),
            initialStrictMode: false));

        AddStrictGuard(services, sp => new UsbGuard(
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<ILogger>(),
            initialStrictMode: false));

        AddStrictGuard(services, sp => new ClipboardGuard(
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<ILogger>(),
            initialStrictMode: false));

        AddStrictGuard(services, sp => new RemoteControlGuard(
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<ILogger>(),
            initialStrictMode: false));

        AddStrictGuard(services, sp => new VirtualCameraGuard(
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<ILogger>(),
            initialStrictMode: false));

        // Registered by hand instead of through AddStrictGuard, so it takes no initialStrictMode
        // and is not returned when IStrictModeGuard is resolved.
        services.AddSingleton(sp => new HotkeyEventGuard(
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<ILogger>()));
        services.AddHostedService(sp => sp.GetRequiredService<HotkeyEventGuard>());

        return services;
    }

    /// <summary>
    /// Makes three registrations that all resolve to one singleton, so the hosted instance and the
    /// IStrictModeGuard instance are the same object; giving each registration its own factory
    /// would create separate guards.
    /// </summary>
    private static void AddStrictGuard<TGuard>(
        IServiceCollection services,
        Func<IServiceProvider, TGuard> factory)
        where TGuard : class, Microsoft.Extensions.Hosting.IHostedService, IStrictModeGuard
    {
        services.AddSingleton(factory);
        // The hosted service forwards to the singleton instead of building a second instance.
        services.AddHostedService(sp => sp.GetRequiredService<TGuard>());
        // Anyone resolving IEnumerable<IStrictModeGuard> gets these guards in registration order.
        services.AddSingleton<IStrictModeGuard>(sp => sp.GetRequiredService<TGuard>());
    }
}
