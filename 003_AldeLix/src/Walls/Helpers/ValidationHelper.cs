using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLix.Walls.Helpers
{
    /// <summary>Checks on what is read from the registry; a failed one throws with the caller's message.</summary>
    public static class ValidationHelper
    {
        public static void ValidateItemIsNotNull(object item, string message, string methodName)
        {
            if (item == null)
            {
                throw new InvalidOperationException($"{methodName}: {message}");
            }
        }

        public static void ValidateCollectionFromRegistryIsNotNullOrEmpty(IEnumerable<string> items, string name, string methodName)
        {
            if (items == null || !items.Any())
            {
                throw new InvalidOperationException($"{methodName}: {name} is null or empty in the registry.");
            }
        }
    }
}
