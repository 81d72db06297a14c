/*
 * Base class that keeps one multicast delegate per event key of type T and raises events by
 * invoking it. Subclasses add and remove handlers under a private lock and call FireEvent.
 * FireEvent copies the invocation list under that lock, then runs the handlers after releasing it,
 * so handler code never runs while the lock is held. Cleanup empties the table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager
{
    public abstract class EventPublisher< T > : DisposableMarshalByRefObject where T : struct
    {
        /// <summary>
        /// A key is present only while its delegate is non-null, because removal drops keys whose
        /// list becomes empty.
        /// </summary>
        protected Dictionary< T, Delegate > _eventSubscribers;
        private readonly object m_EventSubscribersSyncRoot;

        [MethodImpl( MethodImplOptions.NoInlining )]
        protected virtual void AddEventSubscriber( T eventType, Delegate subscriber )
        {
            if ( subscriber == null )
            {
                throw new ArgumentNullException( nameof( subscriber ) );
            }

            lock ( m_EventSubscribersSyncRoot )
            {
                if ( _eventSubscribers.ContainsKey( eventType ) )
                {
                    // Delegate.Combine appends, so adding the same handler twice makes it run
                    // twice per event.
                    _eventSubscribers[eventType] = Delegate.Combine( _eventSubscribers[eventType], subscriber );
                }
                else
                {
                    _eventSubscribers.Add( eventType, subscriber );
                }
            }
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        protected virtual void RemoveEventSubscriber( T eventType, Delegate subscriber )
        {
            if ( subscriber == null )
            {
                throw new ArgumentNullException( nameof( subscriber ) );
            }

            lock ( m_EventSubscribersSyncRoot )
            {
                if ( _eventSubscribers.ContainsKey( eventType ) )
                {
                    _eventSubscribers[eventType] = Delegate.Remove( _eventSubscribers[eventType], subscriber );
                    // Delegate.Remove returns null once the last handler is gone; dropping the key
                    // then keeps FireEvent from calling GetInvocationList on null.
                    if ( _eventSubscribers[eventType] == null )
                    {
                        _eventSubscribers.Remove( eventType );
                    }
                }
            }
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        protected virtual void FireEvent( T eventType, EventArgs e )
        {
            if ( e == null )
            {
                throw new ArgumentNullException( nameof( e ) );
            }

            // Stays empty for a key with no subscribers, so firing it does nothing.
            var subscribers = new Delegate[0];
            lock ( m_EventSubscribersSyncRoot )
            {
                if ( _eventSubscribers.ContainsKey( eventType ) )
                {
                    subscribers = _eventSubscribers[eventType].GetInvocationList();
                }
            }

            foreach ( Delegate d in subscribers )
            {
                // DynamicInvoke passes (this, e), so every handler must accept a sender and this
                // EventArgs. An exception from a handler arrives wrapped in
                // TargetInvocationException and stops the remaining handlers.
                d.DynamicInvoke( this, e );
            }
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        protected override void Cleanup()
        {
            _eventSubscribers.Clear();
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        protected EventPublisher()
        {
            m_EventSubscribersSyncRoot = new object();
            _eventSubscribers = new Dictionary< T, Delegate >();
        }
    }
}
