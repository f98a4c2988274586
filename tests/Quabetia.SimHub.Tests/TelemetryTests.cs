using System;
using System.IO;
using System.Linq;
using System.Threading;
using Quabetia.SimHub.Telemetry;
using SimHub.Plugins;
using Xunit;

namespace Quabetia.SimHub.Tests
{
    public class TelemetrySubscriptionTests
    {
        [Theory]
        [InlineData("{\"format\":\"other.format\",\"version\":2}", "Not a Quabetia telemetry file")]
        [InlineData("{\"format\":\"quabetia.simhub.telemetry\",\"version\":3}", "newer version")]
        public void ForeignOrNewerFilesAreRefused(string json, string message)
        {
            // A format other than the Quabetia one is refused, and so is version 3, which counts
            // as newer. Each refusal is an InvalidDataException whose message names the reason.
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => TelemetrySubscription.Parse(json));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void Version1DecimalsBecomeAFactorAndEmptySignalsAreDropped()
        {
            // In version 1, decimals 2 becomes factor 100 and Decimals is cleared. Signal 2 has
            // neither a property nor a const, so it is dropped. A factor of 0 ends up as 1.
            TelemetrySubscription v1 = TelemetrySubscription.Parse(
                "{\"format\":\"quabetia.simhub.telemetry\",\"version\":1,\"signals\":["
                + "{\"signal\":1,\"property\":\"DataCorePlugin.GameData.SpeedKmh\",\"decimals\":2},"
                + "{\"signal\":2,\"comment\":\"nothing to read\"},"
                + "{\"signal\":3,\"const\":5,\"factor\":0}]}");

            Assert.Equal(new[] { 1, 3 }, v1.Signals.Select(s => s.Signal));
            Assert.Equal(100.0, v1.Signals[0].Factor);
            Assert.Null(v1.Signals[0].Decimals);
            Assert.Equal(1.0, v1.Signals[1].Factor);

            // In version 2 the explicit factor is kept as given, and decimals does not replace it.
            TelemetrySubscription v2 = TelemetrySubscription.Parse(
                "{\"format\":\"quabetia.simhub.telemetry\",\"version\":2,\"signals\":["
                + "{\"signal\":1,\"property\":\"A\",\"decimals\":2,\"factor\":3.6}]}");
            Assert.Equal(3.6, v2.Signals[0].Factor);
        }
    }

    public class TelemetryResolverTests
    {
        private static TelemetryResolver Resolver(string signals)
        {
            // The signal objects are wrapped in a version 2 file here, so each test lists only the
            // signals themselves.
            TelemetryResolver resolver = new TelemetryResolver("CoreF1");
            resolver.SetSubscription(TelemetrySubscription.Parse(
                "{\"format\":\"quabetia.simhub.telemetry\",\"version\":2,\"signals\":[" + signals + "]}"));
            return resolver;
        }

        [Fact]
        public void ValuesAreConvertedAndScaled()
        {
            PluginManager host = new PluginManager();
            host.SetPropertyValue("Speed", 12.5);
            host.SetPropertyValue("Pit", true);
            host.SetPropertyValue("Lap", TimeSpan.FromSeconds(1.5));
            host.SetPropertyValue("Car", "GT3");
            TelemetryResolver resolver = Resolver(
                "{\"signal\":1,\"const\":7.5},"
                + "{\"signal\":2,\"property\":\"Speed\",\"factor\":3.6,\"offset\":1},"
                + "{\"signal\":3,\"property\":\"Pit\"},"
                + "{\"signal\":4,\"property\":\"Lap\"},"
                + "{\"signal\":5,\"property\":\"Car\"},"
                + "{\"signal\":6,\"property\":\"Missing\"},"
                + "{\"signal\":7,\"const\":1,\"game\":\"OtherGame\"}");

            // Worked values: const 7.5 stays 7.5, Speed gives 12.5 × 3.6 + 1 = 46, the bool true
            // gives 1, and a TimeSpan of 1.5 s gives 1500. A text property and a missing property
            // stay unsent with their own display text. Signal 7 is inactive because its game
            // filter does not match AssettoCorsa.
            Assert.True(resolver.Update(host, "AssettoCorsa"));
            TelemetryValue[] v = resolver.Values;

            Assert.Equal(new[] { 7.5f, 46f, 1f, 1500f }, v.Take(4).Select(x => x.Value));
            Assert.All(v.Take(4), x => Assert.True(x.Resolved && x.SendNow));
            Assert.Equal("text, not a number", v[4].Display);
            Assert.Equal("not available", v[5].Display);
            Assert.All(v.Skip(4), x => Assert.False(x.SendNow));
            Assert.False(v[6].Active);
            // Only the four signals with a numeric value count here, so text, missing and inactive
            // signals are left out.
            Assert.Equal(4, resolver.ResolvedCount);
        }

        [Fact]
        public void OnChangeSignalsWaitForAChangeOrTheFullRefresh()
        {
            PluginManager host = new PluginManager();
            host.SetPropertyValue("Gear", 3);
            host.SetPropertyValue("Rpm", 5000);
            TelemetryResolver resolver = Resolver(
                "{\"signal\":1,\"property\":\"Gear\",\"on_change\":true},"
                + "{\"signal\":2,\"property\":\"Rpm\",\"on_change\":true},"
                + "{\"signal\":3,\"property\":\"Rpm\"}");

            // The first update sends every signal, whether or not it is marked on_change.
            resolver.Update(host, null);
            Assert.All(resolver.Values, x => Assert.True(x.SendNow));

            host.SetPropertyValue("Rpm", 6000);
            resolver.Update(host, null);
            // After Rpm changes, the unchanged on_change Gear is held back while both Rpm signals
            // go out. The plain signal goes out even without a change.
            Assert.Equal(new[] { false, true, true }, resolver.Values.Select(x => x.SendNow));

            // Sleeping 550 ms passes the full-refresh interval, so even unchanged on_change
            // signals are sent again.
            Thread.Sleep(550);
            resolver.Update(host, null);
            Assert.All(resolver.Values, x => Assert.True(x.SendNow));
        }
    }
}
