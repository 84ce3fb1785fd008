using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;
using Fennotec.DisplayEngine.Services;
using Fennotec.DisplayEngine.ViewModels;

namespace Obdania.Player.Services
{
    /// <summary>
    /// Where the display engine meets a client that has no host: the engine's
    /// entitlements, analytics, data folder and host shell are installed here.
    /// </summary>
    public static class PlayerEngineComposition
    {
        public static void Install()
        {
            // The engine keeps its data under this folder name.
            EngineServices.AppDataFolderName = "ObdaniaPlayer";
            EngineServices.Entitlements = new UnattendedEntitlementProvider();
            EngineServices.Analytics = new SilentAnalyticsSink();
            EngineServices.Shell = new PlayerHostShell();
        }
    }

    /// <summary>
    /// Everything is unlocked: a client with no purchase flow must not ask for money
    /// nor limit the number of pictures.
    /// </summary>
    public sealed class UnattendedEntitlementProvider : IEntitlementProvider
    {
        public bool IsPro => true;
        public PremiumPreviewResult RequestPremiumPreview(PremiumFeature feature, Window? owner)
            => PremiumPreviewResult.Proceed;
        public double PremiumPreviewSecondsToday { get; set; }
        /// <summary>
        /// int.MaxValue means the engine's daily limit is never reached.
        /// </summary>
        public int FreeUserPremiumSecondsPerDay => int.MaxValue;
        public int FreeUserSlideshowLimit => int.MaxValue;
        /// <summary>
        /// Purchases always report failure; there is no purchase flow here.
        /// </summary>
        public Task<bool> PurchaseMonthlyAsync() => Task.FromResult(false);
        public Task<bool> PurchaseAnnualAsync() => Task.FromResult(false);
        public Task RequestAppReviewAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Nothing leaves the machine.
    /// </summary>
    public sealed class SilentAnalyticsSink : IAnalyticsSink
    {
        public void Track(string eventName, Dictionary<string, object>? properties = null) { }
    }

    /// <summary>
    /// There is no editor, no settings window and no export dialog here, so every
    /// capability the engine reaches for is declined.
    /// </summary>
    public sealed class PlayerHostShell : IHostShell
    {
        public System.Windows.Controls.ContextMenu? CreateImageContextMenu(
            ImageItem imageItem, SlideshowViewModel slideshowViewModel) => null;

        /// <summary>
        /// The event is never raised, so subscribers are not stored.
        /// </summary>
        public event Action<ImageItem>? ImageDeleted
        {
            add { }
            remove { }
        }

        public void ShowSlideshowQuickSettings(SlideshowViewModel viewModel, Window? owner) { }

        public void Notify(HostNotification notification) { }

        /// <summary>
        /// Tells the engine there is no one at the machine to answer a prompt.
        /// </summary>
        public bool IsUnattended => true;
    }
}
