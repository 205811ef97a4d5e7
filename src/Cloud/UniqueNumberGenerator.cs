using System;
using System.Globalization;
using System.Threading;

namespace Nornenor.AltTester.Cloud
{
    public static class UniqueNumberGenerator
    {
        private static long _lastId = Random.Shared.Next(100000, 1000000);

        /// <summary>
        /// A short numeric id, new on every call and never repeated while the process runs.
        /// </summary>
        public static string GenerateUniqueId()
        {
            return Interlocked.Increment(ref _lastId).ToString(CultureInfo.InvariantCulture);
        }
    }
}
