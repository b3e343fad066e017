/*
 * Wraps one bool whose setter asks DataChanged subscribers before storing a new value, and any
 * handler may clear saveChange to veto the change.
 */
namespace SyviRo.Loader.CommunicationCore.Tcp.Shared
{
    public delegate void BoolDataChangedDelegate(bool oldData, bool newData, ref bool saveChange);

    public class TaltatiaBoolSignal
    {

        protected bool data = false;
        public object Tag;

        public event BoolDataChangedDelegate DataChanged;

        public virtual bool Data
        {

            get { return data; }
            set
            {
                // Assigning the current value returns here and raises nothing.
                if (data == value)
                    return;
                bool SaveChange = true;
                // Multicast handlers run in order on the same ref flag, so a later handler can
                // undo an earlier veto.
                DataChanged?.Invoke(data, value, ref SaveChange);
                if (SaveChange)
                    data = value;
            }
        }

        public TaltatiaBoolSignal() { }
        /// <summary>
        /// Writes the field directly, so construction raises no DataChanged.
        /// </summary>
        public TaltatiaBoolSignal(bool initialValue) : this() { data = initialValue; }
    }

}
