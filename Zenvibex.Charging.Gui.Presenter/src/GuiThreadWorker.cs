/*
 * Runs the window's render and input loop on one thread. Other threads hand over screens through
 * Render, which queues the request and wakes the window; the loop draws each dequeued screen in
 * turn, cycles through its images when it has several, and turns touch events into UiEvents for
 * the UI event queue. The loop runs until a Quit event cancels it and then marks the event queue
 * complete.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal class GuiThreadWorker : IGuiThreadWorker
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IWindow _window;
        private readonly BlockingCollection<UiMessage> _uiEventQueue;
        /// <summary>
        /// Runs from TouchDown to TouchUp to give each touch-up its duration.
        /// </summary>
        private readonly Stopwatch _touchStopWatch = new();
        private readonly ConcurrentQueue<RenderRequest> _requestQueue = new();
        private readonly CancellationTokenSource _cancellation = new();
        private readonly Stopwatch _eventWaiting = new();


        public GuiThreadWorker(IWindow window, BlockingCollection<UiMessage> uiEventQueue)
        {
            _window = window;
            _uiEventQueue = uiEventQueue;
        }

        public void Render(RenderRequest renderRequest)
        {
            // After Quit, requests are dropped instead of queued.
            if (_cancellation.IsCancellationRequested)
            {
                return;
            }

            _requestQueue.Enqueue(renderRequest);

            // Ugly thread synchronization:
            // The queue is thread safe, pushing a non-NULL event in the window (read by RenderThread)
            // will wake it up and let it return the UI events in a reasonable time.
            _window.PushUserEvent();
        }

        public void ProcessGuiEvents()
        {
            // Blocks the caller until a Quit event has been handled.
            ProcessGuiEvents(_cancellation.Token);
        }

        private void ProcessGuiEvents(CancellationToken cancellationToken)
        {
            RenderRequest currentRender = null;
            ScreenDef background = null;
            // Index of the image currently shown when the screen has several.
            int backgroundIdx = 0;

            Stopwatch animationStopwatch = new();
            // Only used while animationStopwatch runs; otherwise events are awaited with no limit.
            TimeSpan animationDelay = TimeSpan.FromMinutes(1);

            while (!cancellationToken.IsCancellationRequested)
            {
                if (_requestQueue.TryDequeue(out var newRequest))
                {
                    currentRender = newRequest;
                    // A new screen always starts from its first image.
                    backgroundIdx = 0;

                    if (currentRender != null)
                    {
                        var culture = CultureProvider.Current;
                        background = CreateScreenDef(currentRender, backgroundIdx);
                        _window.SetScreen(0, background, culture);
                        _window.Present(0);

                        // With one image the stopwatch is reset and stopped, so the loop waits for
                        // events without a deadline.
                        if (currentRender.Screen.Images.Count > 1)
                        {
                            animationDelay = currentRender.Screen.AnimationDelay;
                            animationStopwatch.Restart();
                        }
                        else
                        {
                            animationStopwatch.Reset();
                        }
                    }
                }

                else if (currentRender != null && currentRender.Screen.Images.Count > 1)
                {
                    // Time left before the next frame, also used as the wait limit below so the
                    // loop wakes in time. Example: delay 2 s with 1.5 s elapsed leaves 0.5 s.
                    animationDelay = currentRender.Screen.AnimationDelay - animationStopwatch.Elapsed;
                    if (animationDelay <= TimeSpan.Zero)
                    {
                        var culture = CultureProvider.Current;
                        animationDelay = currentRender.Screen.AnimationDelay;
                        animationStopwatch.Restart();
                        // Wraps around: with three images the index goes 0, 1, 2, 0.
                        backgroundIdx = (backgroundIdx + 1) % currentRender.Screen.Images.Count;
                        if (background == null)
                        {
                            background = CreateScreenDef(currentRender, backgroundIdx);
                        }
                        else
                        {
                            // Only the image changes; labels, buttons and icon stay as built for
                            // the first frame.
                            background.Background = currentRender.Screen.Images[backgroundIdx];
                        }
                        _window.SetScreen(0, background, culture);
                        _window.Present(0);
                    }
                }

                // Either wait ends early and returns null as soon as a render request is queued.
                var events = animationStopwatch.IsRunning
                    ? WaitForEvents(animationDelay)
                    : WaitForEvents();

                HandleEvents(events, currentRender);
            }

            // Runs after the loop ends so consumers of the event queue stop waiting for more
            // items.
            _uiEventQueue.CompleteAdding();
        }

        /// <summary>
        /// If no <paramref name="delay"/> set, will wait for first event,
        /// otherwise will wait up-to delay for the first event
        /// </summary>
        private Event[] WaitForEvents(TimeSpan? delay = null)
        {
            _eventWaiting.Restart();
            while (!delay.HasValue || _eventWaiting.Elapsed < delay.Value)
            {
                // Polled every 10 ms; the first non-empty batch is returned whole.
                var events = _window.GetEvents().ToArray();

                if (events.Any())
                {
                    return events;
                }

                // A pending render request cuts the wait short so the new screen is drawn
                // promptly.
                if (_requestQueue.Count > 0)
                {
                    break;
                }

                Thread.Sleep(10);
            }

            return null;
        }

        private static ScreenDef CreateScreenDef(RenderRequest currentRender, int backgroundIdx)
        {
            return new ScreenDef
            {
                Background = currentRender.Screen.Images[backgroundIdx],
                ButtonFlags = currentRender.Screen.Buttons,
                CarouselIndex = currentRender.Screen.CarouselIndex,
                CarouselSize = currentRender.Screen.CarouselSize,
                Icon = currentRender.Screen.Icon,
                Labels = currentRender.Screen.Labels
            };
        }

        private void HandleEvents(System.Collections.Generic.IEnumerable<Event> events,
                                  RenderRequest currentRender)
        {
            // Events are dropped while no screen has been rendered, since there is no controller
            // to attach them to.
            if (events == null || currentRender == null)
            {
                return;
            }

            foreach (var ev in events)
            {
                switch (ev.Kind)
                {
                    case EventKind.Quit:
                        // Stops the loop and ignores any events after Quit in the same batch.
                        _cancellation.Cancel();
                        return;

                    case EventKind.TouchUp:
                        // Time since the matching TouchDown; Reset also stops the stopwatch for
                        // the next touch. Example: 800 ms between down and up gives a Duration of
                        // 800 ms.
                        var duration = _touchStopWatch.Elapsed;
                        _touchStopWatch.Reset();

                        var evTouchUp = new UiEvent
                        {
                            ScreenController = currentRender.ScreenController,
                            Event = ev,
                            Duration = duration
                        };

                        // Waits up to 5 s for room in the queue; if it stays full, the event is
                        // dropped with a warning.
                        if (!_uiEventQueue.TryAdd(evTouchUp, 5000, _cancellation.Token))
                        {
                            _log.Warn("Process is really slow! Could not add UiEvent in 5s. Event queue is full.");
                        }
                        break;

                    case EventKind.TouchDown:
                        // Start resumes without zeroing, so timing starts from zero only after the
                        // previous TouchUp reset it.
                        _touchStopWatch.Start();

                        var evTouchDown = new UiEvent
                        {
                            ScreenController = currentRender.ScreenController,
                            Event = ev,
                            Duration = TimeSpan.Zero
                        };

                        if (!_uiEventQueue.TryAdd(evTouchDown, 5000, _cancellation.Token))
                        {
                            _log.Warn("Process is really slow! Could not add UiEvent in 5s. Event queue is full.");
                        }
                        break;

                    case EventKind.Resized:
                    case EventKind.Motion:
                    // User events include the wake-ups pushed by Render and carry nothing to
                    // handle.
                    case EventKind.User:
                        break;

                    default:
                        _log.Warn($"Unsupported event kind: {ev.Kind}");
                        break;
                }
            }
        }
    }
}
