/*
 * Checks that TemplateInitialiser.Start sets up its managers: the NAD manager's initialisation, a
 * single shared analytics manager, and the data manager acting as a localisation converter.
 */
using NeonPlay.Localisation;
using Xunit;

namespace Template.Tests
{
    public sealed class StartTests : TestHost
    {
        [Fact]
        public void StartRegistersAndInitialisesTheManagers()
        {
#pragma warning disable SYSLIB0014
            System.Net.ServicePointManager.ServerCertificateValidationCallback = null;
            TemplateInitialiser initialiser = Start();

            // NadsManager.OnInitialise has run
            Assert.NotNull(System.Net.ServicePointManager.ServerCertificateValidationCallback);
#pragma warning restore SYSLIB0014
            Assert.Same(initialiser.AnalyticsManager, initialiser.AcquireManager<TemplateAnalyticsManager>());
        }

        [Fact]
        public void DataManagerConvertsLocalisationText()
        {
            ILocalisationConverter converter = Start().AcquireManager<TemplateDataManager>();

            Assert.Equal("en-GB", converter.LanguageCode);
            // Under en-GB, MENU_PLAY converts to itself.
            Assert.Equal("MENU_PLAY", converter.ConvertLocalisationText("MENU_PLAY"));
        }
    }
}
