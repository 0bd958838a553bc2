/*
 * Holds a fixed UTC build timestamp that is passed into the product licensing setup.
 */
using System;

namespace Garroro
{
    public static class Constants
    {
        public static DateTime CompilationTimestampUtc => new(638613207972007065, DateTimeKind.Utc);
    }
}
