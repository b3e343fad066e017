/*
 * Hands out positive int ids from one shared counter that starts at a random value. Each read of
 * NextId increments it under a lock and wraps from int.MaxValue back to 1, so 0 never appears.
 */
using System;
using System.Threading;

namespace SyviRo.Utils
{
    public sealed class IdGenerator
    {
        private readonly Lock _root = new Lock();

        private int _salt = new Random().Next(1, int.MaxValue);

        public int NextId
        {
            get
            {
                using (_root.EnterScope())
                {
                    if (_salt == int.MaxValue)
                    {
                        _salt = 1;
                    }
                    else
                    {
                        ++_salt;
                    }

                    return _salt;
                }
            }
        }
    }
}
