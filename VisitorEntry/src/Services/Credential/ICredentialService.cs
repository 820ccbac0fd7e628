/*
 * Generates random credentials of type T and attaches them to cardholders.
 */
using System;

namespace VisitorEntry.Services.Credential;

internal interface ICredentialService<T> {
    T GenerateRandomNumberCsn();
    void AddCredentialToEntity(Guid cardholderGuid, T credential);
}
