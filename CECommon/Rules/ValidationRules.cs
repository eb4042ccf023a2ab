using System.Collections.Generic;
using System.Linq;
using CECommon.Interfaces;

namespace CECommon.Rules
{
    public static class ValidationRules
    {
        /// <summary>True when a result is an error the user may not accept.</summary>
        public static bool HasErrors(IEnumerable<ValidateResult> results)
        {
            return results != null && results.Any(r => r.Weight == ValidateResult.Weights.Error);
        }
    }
}
