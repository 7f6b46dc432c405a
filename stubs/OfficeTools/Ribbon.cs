// Stand-in for the VSTO ribbon runtime (Microsoft.Office.Tools.Ribbon): the ribbon base, its factory and
// the controls, event args and handlers the add-in's ribbons use. Plain: no behaviour.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public interface RibbonControlEventArgs
    {
        RibbonControl Control { get; }
    }

    public interface RibbonUIEventArgs
    {
        IRibbonUI RibbonUI { get; }
    }

    // Creates the ribbon's tabs, groups and controls (designer code: this.Factory.CreateRibbonButton()).
    public interface RibbonFactory
    {
        RibbonTab CreateRibbonTab();
        RibbonGroup CreateRibbonGroup();
        RibbonButton CreateRibbonButton();
        RibbonSplitButton CreateRibbonSplitButton();
        RibbonToggleButton CreateRibbonToggleButton();
        RibbonMenu CreateRibbonMenu();
        RibbonSeparator CreateRibbonSeparator();
    }

    // What the add-in hands the runtime as its ribbons.
    public interface IRibbonExtension { }

    // The add-in's typed list of its ribbons (Globals.Ribbons).
    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) { }

        /// <summary>
        /// Always gives default(T), so each ribbon that Globals.Ribbons exposes is null under this
        /// stub; in VSTO it returns the loaded ribbon instance of that type, and the context
        /// collection below is null here too.
        /// </summary>
        protected T GetRibbon<T>() => default(T);
        protected T GetRibbonContextCollection<T>(object context) => default(T);
    }

    public abstract class RibbonBase : Component, IRibbonExtension
    {
        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
        }

        public RibbonFactory Factory { get; }
        public string Name { get; set; }
        public string RibbonType { get; set; }
        public object Context { get; set; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        /// <summary>
        /// This stub never raises Load, so no IRibbonUI ever reaches a handler and nothing that
        /// waits on it runs; in VSTO the event fires once the ribbon has been loaded.
        /// </summary>
        public event RibbonUIEventHandler Load;

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }
    }

    public interface RibbonComponent
    {
        string Name { get; set; }
    }

    public interface RibbonTab : RibbonComponent
    {
        string Label { get; set; }
        IList<RibbonGroup> Groups { get; }
        void SuspendLayout();
        void ResumeLayout(bool performLayout);
        void PerformLayout();
    }

    public interface RibbonGroup : RibbonComponent
    {
        string Label { get; set; }
        IList<RibbonControl> Items { get; }
        void SuspendLayout();
        void ResumeLayout(bool performLayout);
        void PerformLayout();
    }

    public interface RibbonControl : RibbonComponent
    {
        object Context { get; }
        bool Enabled { get; set; }
        bool Visible { get; set; }
    }

    public interface RibbonSeparator : RibbonControl { }

    public interface RibbonButton : RibbonControl
    {
        string Label { get; set; }
        Image Image { get; set; }
        bool ShowImage { get; set; }
        string SuperTip { get; set; }
        string ScreenTip { get; set; }
        RibbonControlSize ControlSize { get; set; }
        event RibbonControlEventHandler Click;
    }

    public interface RibbonToggleButton : RibbonButton
    {
        bool Checked { get; set; }
    }

    public interface RibbonSplitButton : RibbonButton
    {
        IList<RibbonControl> Items { get; }
    }

    public interface RibbonMenu : RibbonControl
    {
        string Label { get; set; }
        Image Image { get; set; }
        bool ShowImage { get; set; }
        string SuperTip { get; set; }
        string ScreenTip { get; set; }
        RibbonControlSize ControlSize { get; set; }
        bool Dynamic { get; set; }
        IList<RibbonControl> Items { get; }
        event RibbonControlEventHandler ItemsLoading;
    }
}
