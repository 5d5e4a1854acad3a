/*
 * Mutable holder for one remote connection: its name, host, service client, configuration, command
 * subscription and an observable status. Each Update and Setup method assigns one member and
 * returns the same instance, so calls chain.
 */
using System;
using System.Reactive.Subjects;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public class RemoteConnection
    {
        /// <summary>
        /// Starts at Discovery and hands each new subscriber the latest status at once, then every
        /// later value pushed by UpdateStatus.
        /// </summary>
        readonly BehaviorSubject<RemoteConnectionStatus> _status = new BehaviorSubject<RemoteConnectionStatus>(RemoteConnectionStatus.Discovery);

        public string Name { get; set; }

        public string Host { get; set; }

        public IRemoteServiceClient Api { get; set; }

        public IRemoteConfig Configuration { get; set; }

        public IDisposable RemoteCommandSubscription { get; set; }

        public IObservable<RemoteConnectionStatus> Status => _status;

        public RemoteConnection UpdateStatus(RemoteConnectionStatus status)
        {
            _status.OnNext(status);
            return this;
        }

        public RemoteConnection UpdateCfg(IRemoteConfig cfg)
        {
            Configuration = cfg;
            return this;
        }

        public RemoteConnection UpdateName(string name)
        {
            Name = name;
            return this;
        }

        public RemoteConnection SetupRemoteCommands(IDisposable sub)
        {
            RemoteCommandSubscription = sub;
            return this;
        }
    }
}
