/*
 * Checks that creating an sms activity through the host sets its subject from the start of its
 * body.
 */
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Renlaren.Tests
{
    public class PreCreateTests : Sample
    {
        /// <summary>
        /// Bodies longer than 20 characters keep their first 20 plus "...". "Rendez-vous confirmé"
        /// is exactly 20 characters and stays whole. A null body leaves the subject null.
        /// </summary>
        [Theory]
        [InlineData("Votre rendez-vous est confirmé", "Votre rendez-vous es...")]
        [InlineData("Rendez-vous confirmé", "Rendez-vous confirmé")]
        [InlineData(null, null)]
        public void CreatingAnSmsTakesItsSubjectFromTheStartOfItsBody(string body, string subject)
        {
            var id = Host.Create(new Entity("renlaren_sms") { ["renlaren_body"] = body });

            Assert.Equal(subject, Record("renlaren_sms", id).GetAttributeValue<string>("subject"));
        }
    }
}
