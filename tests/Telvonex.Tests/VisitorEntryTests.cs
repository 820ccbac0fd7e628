/*
 * Follows CredentialHandler through a QR credential for one visitor cardholder. It covers the
 * generated code, a failed add for an unknown cardholder that leaves no transaction open, and the
 * stored credential with its name, badge template and partition. A second handler for the same
 * cardholder must reuse the code and must not create another partition.
 */
using System;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using VisitorEntry.Services.Cardholder;
using VisitorEntry.Tasks.Handler;
using Xunit;

namespace Telvonex.Tests
{
    public class VisitorEntryTests
    {
        [Fact]
        public void QrCredentialIsStoredOnceThenReusedForTheCardholder()
        {
            var engine = new Engine();
            engine.LogOn("localhost", "admin");
            var badge = engine.CreateEntity("Visitor QR badge", EntityType.BadgeTemplate);
            var cardholder = (Cardholder)engine.CreateEntity("Sam Lee", EntityType.Cardholder);
            cardholder.FirstName = "Sam";
            var data = new VisitorCardholderData(cardholder.Guid, "Sam", "Lee", "sam@example.com");

            var first = new CredentialHandler(cardholder, engine, data);
            // The code is eight lowercase hex digits and does not start with zero.
            Assert.Matches("^[1-9a-f][0-9a-f]{7}$", first.QRCodeString);
            // A cardholder that is gone leaves no transaction open for the next credential.
            first.AddCredential(Guid.NewGuid());
            Assert.False(engine.TransactionManager.IsTransactionActive);
            first.AddCredential(cardholder.Guid);

            var credential = (Credential)engine.GetEntity(Assert.Single(cardholder.Credentials));
            // The credential name is built from the cardholder's FirstName, which was set above.
            Assert.Equal("QR_Sam's credential", credential.Name);
            Assert.Equal(badge.Guid, credential.BadgeTemplate);
            var partition = Assert.Single(engine.GetEntities(EntityType.Partition));
            Assert.Equal(31337, partition.LogicalId);
            Assert.Contains(partition.Guid, cardholder.Partitions);
            Assert.False(engine.TransactionManager.IsTransactionActive);

            var again = new CredentialHandler(cardholder, engine, data);
            // A new handler for the same cardholder yields the same code. Adding the credential
            // again leaves a single partition.
            Assert.Equal(first.QRCodeString, again.QRCodeString);
            again.AddCredential(cardholder.Guid);
            Assert.Single(engine.GetEntities(EntityType.Partition));
        }
    }
}
