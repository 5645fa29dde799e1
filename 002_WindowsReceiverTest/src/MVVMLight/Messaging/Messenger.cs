using System;
using System.Collections.Generic;

namespace MVVMLight.Messaging
{
    /// <summary>
    /// Hands each message to every action registered for its type, at once and on the sender's
    /// thread, so a sender may free the content as soon as Send returns. Registrations are kept
    /// for the life of the program.
    /// </summary>
    public class Messenger
    {
        public static Messenger Default { get; } = new Messenger();

        private readonly Dictionary<Type, List<Delegate>> _actions = new Dictionary<Type, List<Delegate>>();

        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (_actions)
            {
                if (!_actions.TryGetValue(typeof(TMessage), out var actions))
                {
                    _actions[typeof(TMessage)] = actions = new List<Delegate>();
                }
                actions.Add(action);
            }
        }

        public void Send<TMessage>(TMessage message)
        {
            // A copy is taken, so an action may register or send while the message goes round.
            Delegate[] actions;
            lock (_actions)
            {
                actions = _actions.TryGetValue(typeof(TMessage), out var list) ? list.ToArray() : new Delegate[0];
            }
            foreach (Action<TMessage> action in actions)
            {
                action(message);
            }
        }
    }
}
