/*
 * Checks how DBApiConfiguration loads per-API settings. GetInstance returns one shared object
 * whose indexer finds an ApiSetting by name, and an unknown name throws. The nested Configuration
 * type is deserialized with XmlSerializer into a collection keyed by the Name attribute. The
 * inline XML shows the defaults used for omitted elements and the Specified flags for omitted
 * attributes.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Xunit;

#endregion

namespace Calvirio.Api.Tests
{
    /// <summary>
    /// The per-API settings and the name-keyed collection they are read into.
    /// </summary>
    public class DBApiConfigurationTests
    {
        [Fact]
        public void GetInstanceReadsTheSettingsFileOnceAndLooksUpEachApiByName()
        {
            DBApiConfiguration configuration = DBApiConfiguration.GetInstance();
            // The expected values below come from the tests' settings file entry under this name.
            DBApiConfiguration.Configuration.ApiSettingsCollection.ApiSetting setting = configuration["Calvirio.Api.Tests.SettingsOnly"];

            // The same instance is returned again, so the file is read once.
            Assert.Same(configuration, DBApiConfiguration.GetInstance());
            Assert.Equal("Data Source=127.0.0.1,1;Encrypt=false", setting.DBConnection.ConnectionString);
            Assert.Equal(17, setting.ApiType.CommandTimeoutInSeconds);
            Assert.Equal(250, setting.ApiType.BatchSize);
            Assert.Equal(4, setting.ApiType.MaxDBApiRetryAttempts);
            Assert.Equal(5, setting.ApiType.MinDBApiRetryWaitMilliseconds);
            Assert.Equal(9, setting.ApiType.MaxDBApiRetryWaitMilliseconds);
            Assert.True(setting.ApiType.RetryOnTimeout);
            // A Specified flag is true only when the entry sets that attribute, and this entry
            // sets RetryOnTimeout but not RetryOnAllExceptions.
            Assert.True(setting.ApiType.IsRetryOnTimeoutSpecified);
            Assert.False(setting.ApiType.IsRetryOnAllExceptionsSpecified);
        }

        [Fact]
        public void AnUnknownNameThrows()
        {
            Assert.Throws<KeyNotFoundException>(() => DBApiConfiguration.GetInstance()["No.Such.Api"]);
        }

        [Fact]
        public void TheCollectionKeepsEverySettingByNameAndRejectsANameGivenTwice()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DBApiConfiguration.Configuration));
            DBApiConfiguration.Configuration configuration = (DBApiConfiguration.Configuration)serializer.Deserialize(new StringReader(
                "<DBApiConfiguration><ApiSettings><ApiSetting Name='A' /><ApiSetting Name='B'><ApiType RetryOnAllExceptions='false' /></ApiSetting></ApiSettings></DBApiConfiguration>"));

            Assert.Equal(new[] { "A", "B" }, configuration.ApiSettings.Names);
            // Entry A has no ApiType element, yet it still gets an ApiType whose
            // MaxDBApiRetryAttempts defaults to 1.
            Assert.Equal(1, configuration.ApiSettings["A"].ApiType.MaxDBApiRetryAttempts);
            // The flag records that the attribute was present. The value itself is false.
            Assert.True(configuration.ApiSettings["B"].ApiType.IsRetryOnAllExceptionsSpecified);
            Assert.False(configuration.ApiSettings["B"].ApiType.RetryOnAllExceptions);

            InvalidOperationException duplicate = Assert.Throws<InvalidOperationException>(() => serializer.Deserialize(new StringReader(
                "<DBApiConfiguration><ApiSettings><ApiSetting Name='A' /><ApiSetting Name='A' /></ApiSettings></DBApiConfiguration>")));
            // XmlSerializer wraps the ArgumentException raised by adding a second "A" in an
            // InvalidOperationException.
            Assert.IsType<ArgumentException>(duplicate.InnerException);
        }
    }
}
