/*
 * Runs a delegate on the thread pool and returns its result, optionally showing a pacifier window
 * that blocks its owner meanwhile. The work starts before any window is built. However the await
 * ends, the finally block closes the pacifier and re-enables the owner.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace FiscalPrinter
{
    public class BackgroundWork
    {
        public static async Task<T> ExecuteSilentNonThrowingAsync<T>(Func<Task<T>> work)
        {
            // Passes hidden as true, so no window is shown and no owner is touched; an exception
            // from the work still surfaces from the await.
            return await ExecuteAsync(null, null, null, null, work, true);
        }

        public static async Task<T> ExecuteAsync<T>(Window owner, string title, string description, string info, Func<Task<T>> work, bool hidden = false)
        {
            Task<T> workTask = Task.Run(work);

            BackgroundWorkPacifierWindow pacifier = null;
            if (!hidden)
            {
                pacifier = new BackgroundWorkPacifierWindow
                {
                    TitleTextBlock =
                    {
                        Text = title
                    },
                    DescriptionTextBlock =
                    {
                        Text = description
                    },
                    HeaderInfoTextBlock =
                    {
                        Text = info
                    }
                };

                if (owner != null)
                {
                    pacifier.Owner = owner;
                    pacifier.ShowInTaskbar = false;
                    pacifier.ShowActivated = true;
                    // The owner is disabled only when a pacifier exists, so the finally block
                    // restores it only under that same condition, in reverse order.
                    owner.IsHitTestVisible = false;
                    owner.Focusable = false;
                    owner.IsEnabled = false;    
                }

                pacifier.Show();
            }

            try
            {
                return await workTask;
            }
            finally
            {
                if (pacifier != null)
                {
                    pacifier.CloseDeliberately();
                    if (owner != null)
                    {
                        owner.IsEnabled = true;
                        owner.Focusable = true;
                        owner.IsHitTestVisible = true;
                    }
                }
            }
        }
    }
}
