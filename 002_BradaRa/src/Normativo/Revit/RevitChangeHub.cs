/*
 * Fans Revit's document-changed event out to callbacks registered per project key. Subscribe adds
 * a (key, callback) pair under a lock and returns a disposable that removes it. OnChanged resolves
 * the changed document's key and copies the matching callbacks under the lock. It then runs them
 * outside the lock, logging each exception so one failing callback does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using BradaRa.Agent;
using BradaRa.Infrastructure;

namespace BradaRa.Normativo.Revit
{
    // Único ponto de escuta do DocumentChanged do app: entrega cada alteração aos monitores
    // inscritos no projeto alterado.
    public sealed class RevitChangeHub
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Duplicates are allowed, and callbacks run in subscription order.
        /// </summary>
        private readonly List<(string ProjectKey, Action Callback)> _subscribers = new List<(string, Action)>();

        public void Attach(UIControlledApplication application)
            => application.ControlledApplication.DocumentChanged += OnChanged;

        /// <summary>
        /// Unhooks the same method group that Attach added, so the delegates compare equal and the
        /// handler is actually removed.
        /// </summary>
        public void Detach(UIControlledApplication application)
            => application.ControlledApplication.DocumentChanged -= OnChanged;

        // Entrega das callbacks fora da trava: um monitor que desliga a si mesmo por
        // Subscription.Dispose cai no mesmo gate, e a instância do Revit é single-thread, então
        // as chamadas não chegam simultâneas.
        public IDisposable Subscribe(string projectKey, Action callback)
        {
            lock (_gate)
            {
                _subscribers.Add((projectKey, callback));
            }

            return new Subscription(this, projectKey, callback);
        }

        private void OnChanged(object? sender, DocumentChangedEventArgs e)
        {
            List<Action> ready;

            lock (_gate)
            {
                // With no subscribers, the document key is never computed.
                if (_subscribers.Count == 0)
                {
                    return;
                }

                var key = ProjectRef.KeyOf(e.GetDocument());

                var callbacks = from subscriber in _subscribers
                                where subscriber.ProjectKey == key
                                select subscriber.Callback;
                // This snapshot fixes the round: a callback disposed by an earlier one in the same
                // delivery still runs, and a new subscription waits for the next change.
                ready = callbacks.ToList();
            }

            foreach (var callback in ready)
            {
                try
                {
                    callback();
                }
                catch (Exception ex)
                {
                    AgentLog.Error("Monitoramento normativo", ex);
                }
            }
        }

        private sealed class Subscription : IDisposable
        {
            private readonly RevitChangeHub _hub;
            private readonly string _key;
            private readonly Action _callback;

            public Subscription(RevitChangeHub hub, string key, Action callback)
            {
                _hub = hub;
                _key = key;
                _callback = callback;
            }

            public void Dispose()
            {
                lock (_hub._gate)
                {
                    // Removes every pair with this key and callback, so if the same callback was
                    // subscribed twice to one project, one Dispose removes both.
                    _hub._subscribers.RemoveAll(s => s.ProjectKey == _key && s.Callback == _callback);
                }
            }
        }
    }
}
