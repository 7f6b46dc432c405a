// Stand-in for the VSTO add-in runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook and
// Microsoft.VisualStudio.Tools.Applications.Runtime) as ThisAddIn's designer code names it. Plain: no behaviour.
using System;
using System.ComponentModel;

namespace Microsoft.Office.Tools
{
    public interface CustomTaskPaneCollection : IDisposable, ISupportInitialize { }

    // The add-in's cached-data host, as the designer code calls it.
    public interface CachedDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    using Microsoft.Office.Tools.Ribbon;

    public interface Factory
    {
        RibbonFactory GetRibbonFactory();
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(object hostItemProvider, object serviceProvider,
            string primaryCookie, string identifier, object containerComponent);
    }

    public abstract class OutlookAddInBase : Component, ISupportInitialize
    {
        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier) { }

        /// <summary>
        /// This stub never raises Startup or Shutdown, so handlers attached to them do not run
        /// here; the VSTO runtime raises them as the add-in loads and unloads.
        /// </summary>
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected CachedDataHost DataHost { get; set; }

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void OnStartup() { }
        protected virtual void OnShutdown() { }

        protected virtual IRibbonExtension[] CreateRibbonObjects() => new IRibbonExtension[0];

        /// <summary>
        /// Always gives default(T), which is null for the Outlook Application, whereas the VSTO
        /// runtime hands back the host's live object.
        /// </summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => default(T);

        public void BeginInit() { }
        public void EndInit() { }
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int order) { }
    }
}
