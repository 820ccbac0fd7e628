/*
 * Generates random hexadecimal card numbers and attaches them to cardholders as credentials
 * through the SDK engine. AddCredentialToEntity opens a transaction and looks up the cardholder.
 * It then builds a credential, in a custom format if the SDK can construct one and as a 32-bit
 * Wiegand CSN otherwise. It applies the first badge template whose name contains "qr", places the
 * cardholder in the partition found or created by logical ID 31337, and commits.
 * GenerateRandomNumberCsn sizes its number by the same custom-format probe that
 * CreateCSNCredential relies on.
 */
namespace VisitorEntry.Services.Credential;

using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Credentials;
using Genetec.Sdk;
using Telvonex.LoggerRegistryConfig;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

internal class CSNCredentialService : ICredentialService<string>
{
    private readonly Genetec.Sdk.IEngine sdkEngine;

    public CSNCredentialService(IEngine engine)
    {
        sdkEngine = engine;
    }

    public Guid GetPartitionGuid()
    {
        try
        {
            // The first partition carrying logical ID 31337 is reused, so repeated calls settle on
            // one partition once it exists.
            foreach (var partition in sdkEngine.GetEntities(Genetec.Sdk.EntityType.Partition))
            {
                if (partition.LogicalId.HasValue
                    && partition.LogicalId.Value == 31337)
                {
                    // Access is checked only on the reuse path, before the Guid is returned.
                    CheckIfLoggedUserHasAccessAndAddIt(partition);
                    return partition.Guid;
                }
            }

            // When no tagged partition exists, a new one is created and given the ID so that later
            // calls find it in the loop above.
            var newPartition = sdkEngine.CreateEntity("QRPartition", Genetec.Sdk.EntityType.Partition);
            newPartition.LogicalId = 31337;
            return newPartition.Guid;
        }
        catch (SdkException ex)
        {
            // On an SDK failure this method returns Guid.Empty, which InsertCardholderInPartition
            // treats as "do not insert".
            Log.Error("Could not setup custom partition", ex);
        }

        return Guid.Empty;
    }

    public void AddCredentialToEntity(Guid cardholderGuid, string credential)
    {
        // The transaction covers credential creation, partition insertion and adding the
        // credential, and it is committed only inside the non-null branch below; otherwise, or
        // when a step throws, it is rolled back so that no transaction stays open.
        sdkEngine.TransactionManager.CreateTransaction();

        try
        {
            var cardholder = sdkEngine.GetEntity(cardholderGuid) as Cardholder;
            if (cardholder != null)
            {
                var genetecCredential = CreateCSNCredential(cardholder.FirstName, credential);
                GetCustomBadgeIfAvailable(genetecCredential);
                // GetPartitionGuid runs on every add, so the partition may be created here on first
                // use.
                InsertCardholderInPartition(GetPartitionGuid(), cardholder);

                cardholder.Credentials.Add(genetecCredential);

                sdkEngine.TransactionManager.CommitTransaction();
            }
        }
        finally
        {
            if (sdkEngine.TransactionManager.IsTransactionActive)
            {
                sdkEngine.TransactionManager.RollbackTransaction();
            }
        }
    }

    /// <summary>
    /// Fills 5 random bytes if the custom format probe succeeds and 4 otherwise, then writes them
    /// as lowercase hex from the last byte to the first. For example, bytes 1a 02 ff 80 give
    /// "80ff021a". Any result whose first character is '0' is discarded and regenerated, so the
    /// string is always 8 or 10 characters with a nonzero leading digit. The probe is re-run on
    /// each retry.
    /// </summary>
    public string GenerateRandomNumberCsn()
    {
        using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
        {
            byte[] tokenBuffer;
            string credential = string.Empty;

            do
            {
                if (FortyBitCredentialExists())
                {
                    Log.Debug("Use 40 bit credential");
                    tokenBuffer = new byte[5]; // 40 bits
                }
                else
                {
                    Log.Debug("Use standard 32 bit credential");
                    tokenBuffer = new byte[4]; // 32 bits
                }

                rng.GetBytes(tokenBuffer);
                credential = string.Empty;

                // Walking from the highest index makes the last byte the leading hex pair.
                for (var i = tokenBuffer.Length; i > 0; i--)
                {
                    // PadLeft keeps every byte at two characters, so 0x0a becomes "0a" rather than
                    // "a" and the length stays fixed.
                    credential += Convert.ToString(tokenBuffer[i - 1], 16)
                        .PadLeft(2, '0'); // convert the value in each array index to hex
                }

                // A leading '0' happens when the leading byte is below 0x10, and the loop
                // condition then rejects the value.
                if (credential[0] == '0')
                {
                    Log.Debug("Starts with 0");
                }
            }
            while (credential[0] == '0');

            return credential;
        }
    }

    /// <summary>
    /// This method checks if the logged user has access to this partition. If not, the program
    /// will give him explicit access to the partition.
    /// </summary>
    /// <param name="partitionEntity">The partition entity</param>
    private void CheckIfLoggedUserHasAccessAndAddIt(Entity partitionEntity)
    {
        try
        {
            // Only the exception matters here: a SecurityException is taken to mean the user lacks
            // access, and the catch grants it explicitly.
            sdkEngine.SecurityManager.IsAccessLevelsOnLoggedUserSufficient(
                partitionEntity.Guid);
        }
        catch (System.Security.SecurityException)
        {
            (partitionEntity as Partition)?.AddUserAccess(sdkEngine.LoggedUser.Guid);
        }
    }

    /// <summary>
    /// Any exception from the constructor becomes null, and callers read null as "custom format not
    /// available".
    /// </summary>
    private CustomCredentialFormat GetCustomCredentialFormat(Guid guidToGet, string credentialCode)
    {
        try
        {
            return new CustomCredentialFormat(guidToGet, new Dictionary<string, string>() { { "CardNumber", credentialCode } });
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void InsertCardholderInPartition(Guid partitionGuid, Cardholder cardholder)
    {
        if (partitionGuid != Guid.Empty)
        {
            cardholder.InsertIntoPartition(partitionGuid);
        }
    }

    private void GetCustomBadgeIfAvailable(Genetec.Sdk.Entities.Credential genetecCredential)
    {
        // Searches badge templates whose name contains "qr", and if the query is unavailable or
        // fails, the credential keeps its default template.
        var query = sdkEngine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
        if (query != null)
        {
            query.EntityTypeFilter.Add(EntityType.BadgeTemplate);
            query.Name = "qr";
            query.NameSearchMode = StringSearchMode.Contains;
            var queryResult = query.Query();
            if (queryResult.Success)
            {
                if (queryResult.Data.Rows.Count > 0)
                {
                    foreach (DataRow row in queryResult.Data.Rows)
                    {
                        // Column 0 of the first row is taken as the template Guid, and the return
                        // ends the loop after that single row.
                        var guidResult = (Guid)row.ItemArray[0];
                        genetecCredential.BadgeTemplate = guidResult;
                        Tracker.Instance.TrackEvent("User used custom QR badge");
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The custom format is constructed with a sample code only to see whether construction
    /// succeeds, and success switches generation to 40-bit numbers.
    /// </summary>
    private bool FortyBitCredentialExists()
    {
        return GetCustomCredentialFormat(new Guid("8b19331e-cd61-4664-92ce-8d69839c7a13"), "3FFFFFFFFF") != null;
    }

    private Genetec.Sdk.Entities.Credential CreateCSNCredential(string cardHolderName, string credentialCode)
    {
        // If the custom format cannot be built, the hex string is parsed as a 32-bit CSN; for
        // example, "80ff021a" becomes 2164195866.
        CredentialFormat credentialFormat = GetCustomCredentialFormat(new Guid("8b19331e-cd61-4664-92ce-8d69839c7a13"), credentialCode);
        if (credentialFormat == null)
        {
            credentialFormat = new WiegandCsn32CredentialFormat(Convert.ToInt64(credentialCode, 16));
        }

        // For a first name "Sam" this gives "QR_Sam's credential", formatted with the invariant
        // culture.
        var credentialName = string.Format(CultureInfo.InvariantCulture, "QR_{0}'s credential", cardHolderName);
        var genetecCredential = sdkEngine.CreateEntity(credentialName, Genetec.Sdk.EntityType.Credential) as Genetec.Sdk.Entities.Credential;
        genetecCredential.Format = credentialFormat;
        return genetecCredential;
    }
}
