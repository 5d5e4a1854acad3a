using System;
using System.IO;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using Xunit;

namespace SelmeNex.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void launch_link_from_args_gives_the_start_url_with_otc_and_session()
        {
            var link = ReplayLaunchLink.FromArgs(new[] { "--link", "SelmeNex://assessment?test=https://exam.local/t1&session=s42&otc=9911" });

            Assert.Equal("https://exam.local/t1", link.TestUrl);
            Assert.Equal("https://exam.local/t1?otc=9911&session=s42", link.StartUrl);
            Assert.Null(ReplayLaunchLink.FromArgs(new[] { "--link", "https://exam.local/t1" }));
            Assert.Null(ReplayLaunchLink.FromArgs(new string[0]));
        }

        [Fact]
        public void launch_link_without_otc_starts_with_the_session_only()
        {
            var link = ReplayLaunchLink.FromString("selmenex://assessment?test=https://exam.local/t1&session=s42");

            Assert.Null(link.OTC);
            Assert.Equal("https://exam.local/t1?session=s42", link.StartUrl);
        }

        [Fact]
        public void config_detect_seeds_a_missing_file_and_reads_an_existing_one()
        {
            var dir = Path.Combine(Path.GetTempPath(), "selmenex-cfg-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(dir, "sub", "replay.cfg");
            try
            {
                var seeded = ReplayAppConfig.Detect(file);

                Assert.True(File.Exists(file));
                Assert.True(seeded.FEATURE_EnableExportStudentResponse);
                Assert.False(seeded.FEATURE_EnablePwaKiosk);

                File.WriteAllText(file, "{ \"StartupUrl\": \"https://exam.local/start\", \"FEATURE_EnableCtrlO\": true }");
                var read = ReplayAppConfig.Detect(file);

                Assert.Equal("https://exam.local/start", read.StartupUrl);
                Assert.True(read.FEATURE_EnableCtrlO);
                Assert.True(read.FEATURE_AdditionalMacOSPermissions);
                Assert.NotEqual(seeded, read);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
