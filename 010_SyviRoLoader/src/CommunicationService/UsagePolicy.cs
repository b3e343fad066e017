/*
 * Exposes the service's timing, disk and retention limits as static properties and fixes where its
 * usage file is stored. Each limit reads CommunicationServiceConfig.Current on every access, so
 * callers see a replaced configuration without caching an old value.
 */
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationService;

public static class UsagePolicy {
    public static TimeSpan PeriodicUpdateInterval => CommunicationServiceConfig.Current.BackgroundPollInterval;
    public static TimeSpan ProxyPeriodicUpdateInterval => CommunicationServiceConfig.Current.ProxyBackgroundPollInterval;
    public static TimeSpan HeartbeatInterval => CommunicationServiceConfig.Current.HeartbeatInterval;
    public static TimeSpan AggressiveCleanupCooldown => CommunicationServiceConfig.Current.AggressiveCleanupCooldown;
    public static TimeSpan SessionTimeout => CommunicationServiceConfig.Current.SessionTimeout;
    public static TimeSpan CleanupInterval => CommunicationServiceConfig.Current.CleanupInterval;
    public static int DiskFreeThresholdGb => CommunicationServiceConfig.Current.DiskFreeThresholdGb;
    public static int RetentionDays => CommunicationServiceConfig.Current.RetentionDays;
    public static int MaxServerCount => CommunicationServiceConfig.Current.MaxServerCount;
    public static int MaxLoaderVersionsPerRuntime => CommunicationServiceConfig.Current.MaxLoaderVersionsPerRuntime;
    public static int AggressiveMaxServerCount => CommunicationServiceConfig.Current.AggressiveMaxServerCount;
    /// <summary>
    /// Built under the machine-wide common application data folder, so all users of the machine
    /// share one storage folder; the path is recombined on each access.
    /// </summary>
    public static string BaseFolderPath {
        get {
            return Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Northwind Labs",
                    "Northwind Client"),
                "CommunicationService");
        }
    }

    /// <summary>
    /// The usage file sits directly in BaseFolderPath, which EnsureStorageDirectory creates.
    /// </summary>
    public static string UsageCsvPath => Path.Combine(BaseFolderPath, "usage.csv");

    /// <summary>
    /// CreateDirectory also creates missing parent folders, and the call does nothing when the
    /// folder already exists.
    /// </summary>
    public static void EnsureStorageDirectory() {
        var folder = BaseFolderPath;
        if (!Directory.Exists(folder)) {
            Directory.CreateDirectory(folder);
        }
    }
}
