/*
 * Gives locators and settings profiles a shared Guid identity.
 */
using System;

namespace CECommon.Interfaces
{
    public interface IGuidIdentified
    {
        Guid Id { get; }
    }
}
