using System;
using System.Collections.Generic;

namespace CECommon.Interfaces
{
    public interface IValidate
    {
        /// <summary>Checks the object; <paramref name="parentIds"/> lists the referencing parents (to detect cycles), may be null.</summary>
        List<ValidateResult> Validate(List<Guid> parentIds);
    }
}
