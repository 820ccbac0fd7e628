/*
 * Decides which code the QR image encodes. The constructor reuses the first of the visitor's
 * credentials named with the QR_ prefix, or else asks the CSN credential service for a random
 * number and marks it as new. The new code stays in memory until AddCredential writes it to an
 * entity. Each GetQRImage call renders a fresh image from QRCodeString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using QRCoder;
using VisitorEntry.Services.Cardholder;
using VisitorEntry.Services.Credential;

namespace VisitorEntry.Tasks.Handler
{
    public partial class CredentialHandler
    {
        private readonly ICredentialService<string> credentialService;

        public CredentialHandler(Entity entityData, IEngine engine, VisitorCardholderData visitorCardholderData)
        {
            credentialService = new CSNCredentialService(engine);
            SetQRCodeOrGenerateNew(entityData, engine, visitorCardholderData);
        }

        public string QRCodeString { get; set; }

        internal bool NewCredentialCreated { get; set; }

        public void CreateNewGeneratedCredential()
        {
            QRCodeString = credentialService.GenerateRandomNumberCsn();
            NewCredentialCreated = true;
        }

        public void AddCredential(Guid entityGuid)
        {
            credentialService.AddCredentialToEntity(entityGuid, QRCodeString);
        }

        public void SetQRCode(string qrWiegandCode)
        {
            QRCodeString = qrWiegandCode;
            NewCredentialCreated = false;
        }

        public System.Windows.Media.Imaging.BitmapImage GetQRImage()
        {
            return GenerateQRImage(QRCodeString);
        }

        private void SetQRCodeOrGenerateNew(Entity entityData, IEngine engine, VisitorCardholderData visitorCardholderData)
        {
            var credentialCollection = GetCredentialCollection(visitorCardholderData, entityData);

            foreach (var credential in credentialCollection)
            {
                var qrCode = GetIfQrCode(engine, credential);

                if (!string.IsNullOrEmpty(qrCode))
                {
                    SetQRCode(qrCode);
                    // The loop stops at the first match, so with several QR credentials the
                    // earliest in the collection is used.
                    return;
                }
            }

            CreateNewGeneratedCredential();
        }

        private System.Windows.Media.Imaging.BitmapImage GenerateQRImage(string qrCodeText)
        {
            using (QRCodeGenerator qrCodeGenerator = new QRCodeGenerator())
            // ECC level Q lets about a quarter of the code be damaged and still read;
            // GetGraphic(20) draws each module as 20×20 pixels.
            using (QRCodeData qrCodeData = qrCodeGenerator.CreateQrCode(qrCodeText, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData))
            using (var bitmap = qrCode.GetGraphic(20))
            {
                return BitmapConvertor.GetConvertedBitmap(bitmap);
            }
        }

        private static IEnumerable<Guid> GetCredentialCollection(VisitorCardholderData visitorCardholderData, Entity entityData)
        {
            return (entityData as Cardholder)?.Credentials ?? Enumerable.Empty<Guid>();
        }

        private string GetIfQrCode(IEngine engine, Guid credential)
        {
            string qrWiegandCode = null;

            var entityCredential = (Genetec.Sdk.Entities.Credential)engine.EntityManager.GetEntity(credential);

            if (entityCredential.Name.StartsWith("QR_"))
            {
                // Takes the text after the last space in the format string and lowercases it, so
                // "... 00ABC" becomes "00abc"; with no space, LastIndexOf gives -1 and the whole
                // string is used.
                qrWiegandCode = entityCredential.Format.ToString().Substring(entityCredential.Format.ToString().LastIndexOf(' ') + 1).ToLower();
            }

            return qrWiegandCode;
        }
    }
}
