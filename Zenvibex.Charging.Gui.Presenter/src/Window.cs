using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zenvibex.Charging.ChargePoint.Settings.Culture;

namespace Zenvibex.Charging.Gui.Presenter
{
    /// <summary>
    /// The native calls take no window handle, so native state is global. InitSdl must run before a
    /// Window is constructed and QuitSdl after it is disposed, which is the order Program uses.
    /// </summary>
    public class Window : IWindow, IDisposable
    {
        [DllImport("inch-gui")] private static extern void inchInitSDL();
        [DllImport("inch-gui")] private static extern void inchQuitSDL();
        /// <summary>
        /// The config is passed by reference in the RendererConfig layout, so both sides must agree
        /// on its fields.
        /// </summary>
        [DllImport("inch-gui")] private static extern void inchCreateWindow(int width, int height, [In] ref RendererConfig config);
        [DllImport("inch-gui")] private static extern void inchDestroyWindow();

        [DllImport("inch-gui")] private static extern int inchSurfaceWidth();
        [DllImport("inch-gui")] private static extern int inchSurfaceHeight();

        [DllImport("inch-gui")] private static extern void inchSetScreen(int index,
                                                                         bool hasBackground, string background,
                                                                         bool hasIcon, string icon,
                                                                         bool hasLabels, [In] NativeLabel[] labels, int nLabels,
                                                                         bool hasCarousel, int carouselIndex, int carouselSize,
                                                                         bool hasButtonFlags, int buttonFlags);

        [DllImport("inch-gui")] private static extern void inchPresent(int offset);
        [DllImport("inch-gui")] private static extern int inchPollEvents([Out] Event[] events, int nEvents);
        [DllImport("inch-gui")] private static extern void inchPushUserEvent();

        /// <summary>
        /// Width and Height query the native surface on every read.
        /// </summary>
        public int Width => inchSurfaceWidth();
        public int Height => inchSurfaceHeight();

        public static void InitSdl() { inchInitSDL(); }
        public static void QuitSdl() { inchQuitSDL(); }

        /// <summary>
        /// Reused buffer for polled events, so at most 32 are returned per poll.
        /// </summary>
        private readonly Event[] _events = new Event[32];

        public Window(int width, int height, RendererConfig config) { inchCreateWindow(width, height, ref config); }
        ~Window() { inchDestroyWindow(); }
        /// <summary>
        /// Dispose and the finalizer both call the native destroy. SuppressFinalize keeps the
        /// finalizer from running after Dispose.
        /// </summary>
        public void Dispose() { inchDestroyWindow(); GC.SuppressFinalize(this); }

        public void SetScreen(int index, ScreenDef def, Culture culture)
        {
            // Labels are converted to native labels for the given culture. With no labels, a null
            // array and a count of 0 are passed.
            NativeLabel[] labels = def.Labels?.Select(l => new NativeLabel(l, culture)).ToArray();

            // Every has-flag is passed as true, so each part of the screen is always sent, even
            // when its value is null.
            inchSetScreen(index,
                          true, def.Background,
                          true, def.Icon,
                          true, labels, labels?.Length ?? 0,
                          true, def.CarouselIndex, def.CarouselSize,
                          true, (int)def.ButtonFlags);
        }

        public void Present(int offset) { inchPresent(offset); }

        /// <summary>
        /// The result is a lazy view over the shared buffer. It must be enumerated before the next
        /// GetEvents call overwrites it.
        /// </summary>
        public IEnumerable<Event> GetEvents() { int nEvents = inchPollEvents(_events, _events.Length); return _events.Take(nEvents); }

        public void PushUserEvent() { inchPushUserEvent(); }
    }
}
