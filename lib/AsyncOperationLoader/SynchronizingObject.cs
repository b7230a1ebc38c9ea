/*
 * Tracks a group of asynchronous operations. Start starts each child, and each child's Complete
 * removes that child from its parent. The parent's callback fires when the last child is removed,
 * or at once on Start when there are no children. That callback fires at most once.
 */
using System;
using System.Collections.Generic;

namespace AsyncOperationLoader
{
    public class SynchronizingObject : IAsyncOperation
    {
        Action m_onCompleted = () => { };
        readonly HashSet<SynchronizingObject> m_children;
        Action<SynchronizingObject> m_onChildrenCompleted;

        public bool running { get; private set; }

        public SynchronizingObject(Action<SynchronizingObject> onChildrenCompleted)
        {
            m_onChildrenCompleted = onChildrenCompleted;
            m_children = new HashSet<SynchronizingObject>();
        }

        public void Add(params SynchronizingObject[] children)
        {
            foreach (var child in children)
            {
                if (m_children.Add(child))
                {
                    // The set ignores duplicates, so each child registers its removal handler only
                    // once.
                    child.m_onCompleted += () => { RemoveChild(child); };
                }
            }
        }

        void RemoveChild(SynchronizingObject child)
        {
            if (m_children.Remove(child))
            {
                if (m_children.Count == 0)
                {
                    m_onChildrenCompleted?.Invoke(this);
                    // Nulling the callback means it cannot fire again if a later Start or removal
                    // reaches this point.
                    m_onChildrenCompleted = null;
                }
            }
        }

        public void Complete()
        {
            running = false;
            m_onCompleted();
        }

        public void Start()
        {
            running = true;
            if (m_children.Count > 0)
            {
                // Iterates over a copy because a child that completes synchronously removes itself
                // from m_children during the loop.
                foreach (var child in new HashSet<SynchronizingObject>(m_children)) child.Start();
            }
            else
            {
                m_onChildrenCompleted?.Invoke(this);
                m_onChildrenCompleted = null;
            }
        }
    }
}
