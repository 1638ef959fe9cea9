/*
 * Turns a WPF element's mouse events into Rx streams: raw downs, ups and moves, the moves made
 * while a button is held, and position-plus-delta records built from those drag moves. Every
 * stream derives from the same three event wrappers. Each subscription attaches its own handlers
 * to the element.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using Common;

namespace WindowsCommon
{
    public class RxMouseAttachment
    {
        /// <summary>
        /// Each wrapper adds its handler on subscribe and removes it when that subscription is
        /// disposed.
        /// </summary>
        public IObservable<EventPattern<MouseButtonEventArgs>> Downs;
        public IObservable<EventPattern<MouseButtonEventArgs>> Ups;
        public IObservable<EventPattern<MouseEventArgs>> Moves;

        public IObservable<EventPattern<MouseEventArgs>> MouseDrags;

        public IObservable<DragDelta> MouseDragDeltas;

        public RxMouseAttachment(FrameworkElement view)
        {
            Downs = Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(
                h => view.MouseDown += h,
                h => view.MouseDown -= h
            );
                Ups = Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(
                h => view.MouseUp += h,
                h => view.MouseUp -= h
            );
            Moves = Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(
                h => view.MouseMove += h,
                h => view.MouseMove -= h
            );

            // Moves are skipped until a button goes down and passed until one comes up; Repeat
            // then resubscribes and waits for the next down.
            MouseDrags = Moves.SkipUntil(Downs).TakeUntil(Ups).Repeat();
            // Positions are relative to the element and truncated to int; Buttons is a mask of
            // left 1, right 2 and middle 4, so left plus middle gives 5.
            var mouseDeltas = Moves.SkipUntil(Downs).TakeUntil(Ups).Select(d => new DragDelta
            {
                X = (int)d.EventArgs.GetPosition(view).X, 
                Y = (int)d.EventArgs.GetPosition(view).Y,
                Buttons = (d.EventArgs.LeftButton == MouseButtonState.Pressed? 1 : 0) | (d.EventArgs.RightButton == MouseButtonState.Pressed ? 2 : 0) | (d.EventArgs.MiddleButton == MouseButtonState.Pressed ? 4 : 0)
            });
             
            // Buffer(2, 1) takes each move with the one before it within one drag: moves at X 10, 13,
            // 15, 20 give deltas 3, 2 and 5, with Buttons from each pair's first move; Repeat then
            // waits for the next drag, so no pair spans two drags.
            MouseDragDeltas = mouseDeltas
                .Buffer(2, 1)
                .Where(pair => pair.Count == 2)
                .Select(pair => new {pair, array = pair.ToArray()})
                .Select(a => new {a, lastPoint = new Point(a.array[0].X, a.array[0].Y)})
                .Select(a => new { a, currPoint = new Point(a.a.array[1].X, a.a.array[1].Y) })
                .Select(a => new DragDelta
                { 
                    X = (int)a.currPoint.X, 
                    Y = (int)a.currPoint.Y, 
                    DeltaX = (int)( (a.currPoint.X - a.a.lastPoint.X) ),
                    DeltaY = (int)((a.currPoint.Y - a.a.lastPoint.Y)),
                    Buttons = a.a.a.array[0].Buttons
                })
                .Repeat();
        }
    }
}
