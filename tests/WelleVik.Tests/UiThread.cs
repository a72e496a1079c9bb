/*
 * Runs every test body on one background STA thread that pumps Windows Forms messages. Each run
 * gets a list of the modal windows a timer closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WelleVik.Tests
{
    // Un solo thread dell'interfaccia per tutti i test: in Mono il contesto di sincronizzazione di
    // Windows Forms resta legato al primo thread che lo crea. I messaggi modali vengono chiusi
    // come farebbe l'utente e annotati come "Tipo:Titolo".
    internal static class UiThread
    {
        /// <summary>
        /// The static initializer starts the thread once per process, before the first Run.
        /// </summary>
        private static readonly Control Invoker = Start();

        private static Control Start()
        {
            Control invoker = null;
            using (ManualResetEventSlim ready = new ManualResetEventSlim())
            {
                Thread thread = new Thread(() =>
                {
                    // The context is set before any control exists, so awaits inside the bodies
                    // resume on this thread.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    invoker = new Control();
                    // CreateControl forces the window handle into existence, which Invoke needs to
                    // marshal calls onto this thread.
                    invoker.CreateControl();
                    ready.Set();
                    // Application.Run without a form loops until the process ends. IsBackground
                    // keeps the thread from holding the process open.
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
            return invoker;
        }

        public static List<string> Run(Func<List<string>, Task> body)
        {
            List<string> seen = new List<string>();
            // Invoke returns the Task from the async lambda at its first await. The calling test
            // thread then blocks on that Task.
            Task task = (Task)Invoker.Invoke((Func<Task>)(async () =>
            {
                using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    closer.Tick += (s, e) =>
                    {
                        // Every 200 ms, on the UI thread, each modal form is recorded and closed.
                        // ToList copies the open forms first, so closing them doesn't change the
                        // collection being looped over.
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        {
                            seen.Add(open.GetType().Name + ":" + open.Text);
                            open.Close();
                        }
                    };
                    closer.Start();
                    await body(seen);
                }
            }));
            // The wait is capped at three minutes. An exception from the body comes out of Wait
            // wrapped in AggregateException.
            Assert.True(task.Wait(TimeSpan.FromMinutes(3)), "Il thread dell'interfaccia non ha terminato.");
            return seen;
        }
    }
}
