/*
 * Supplies one process-wide object, created when the type initializes, that DorreNorset locks with
 * Monitor to serialize deletes and bulk writes.
 */
using System;

namespace DorreNor
{
    public class Synchronizer
    {
        private DateTime _instanceDate;

        private Synchronizer()
        {
            _instanceDate = DateTime.Now;
        }

        public static Synchronizer Instance
        {
            get { return _instance; }
        }

        private readonly static Synchronizer _instance = new Synchronizer();
    }

}
