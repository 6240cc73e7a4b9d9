/*
 * Keeps one BufferCache per CipherSettings, creating it on first request and returning the same
 * instance for equal settings afterwards.
 */
using System;
using System.Collections.Generic;

namespace obvimex
{
    sealed class ClassCacheRegistry
    {
        private object mLocker = new object();
        private Dictionary<CipherSettings, BufferCache> fInterfaceManager;

        public ClassCacheRegistry()
        {

        }

        internal BufferCache GetOrCreate(CipherSettings inType)
        {
#region Check Parameters & States
            if (inType == null)
                throw new ArgumentNullException();
#endregion

            // The dictionary is created and filled under one lock, so concurrent callers with
            // equal settings get the same BufferCache; equality is whatever CipherSettings
            // defines.
            lock (mLocker)
            {
                if (fInterfaceManager == null)
                    fInterfaceManager = new Dictionary<CipherSettings, BufferCache>();

                BufferCache interfaceManager;
                if (!fInterfaceManager.TryGetValue(inType, out interfaceManager))
                {
                    interfaceManager = new BufferCache(inType);
                    fInterfaceManager[inType] = interfaceManager;
                }
                return interfaceManager;
            }
        }
    }
}
