/*
 * Creates one UI element per icon key from the control types registered in HostHelper, once, on
 * first use of Icons. The keys must be registered before then; otherwise a property is null
 * despite the ! operator. Each property returns the same instance every time. A WPF element can
 * have only one visual parent, so each icon can appear in only one place at a time.
 */
using System.Windows;

namespace Client.Core.ViewModel.Helpers
{
    internal static class Icons
    {
        static Icons()
        {
            Vpn = HostHelper.GetControl("icon.vpn")!;
            Settings = HostHelper.GetControl("icon.settings")!;
            Settings2 = HostHelper.GetControl("icon.settings2")!;
            Question = HostHelper.GetControl("icon.question")!;
            Feedback = HostHelper.GetControl("icon.feedback")!;
            Person = HostHelper.GetControl("icon.person")!;
            Close = HostHelper.GetControl("icon.close")!;
            Warning = HostHelper.GetControl("icon.warning")!;
            Warning2 = HostHelper.GetControl("icon.warning2")!;
        }

        public static UIElement Vpn { get; }
        public static UIElement Settings { get; }
        public static UIElement Settings2 { get; }
        public static UIElement Question { get; }
        public static UIElement Feedback { get; }
        public static UIElement Person { get; }
        public static UIElement Close { get; }

        public static UIElement Warning { get; }
        public static UIElement Warning2 { get; }
    }
}
