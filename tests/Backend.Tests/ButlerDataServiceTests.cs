/*
 * Exercises ButlerDataService against the job server at TestHost.Url, reading the server's items
 * through TestHost.StandIn.Data.Items for each installation. Settings are built in a fresh
 * temporary directory, so Connect starts without an instance id, and anything it saves can be read
 * back with ServerButlerSettings.Load. The tests call Connect first: it registers the butler and
 * fixes the InstanceID that GetNotExecutedJobs, UpdateJob and UpdateButlerStatus then work with.
 */
using Component.ButlerService;
using PriroRia.Data;
using PriroRia.Services;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class ButlerDataServiceTests
    {
        private static IButlerSettings Settings(string installation)
        {
            // No file exists yet in the new directory. Connect later saves to this path.
            var settings = ServerButlerSettings.Load(Path.Combine(Directory.CreateTempSubdirectory("butler").FullName, "ButlerSettings.xml"));
            settings.JobServerUrl = TestHost.Url + "/" + installation + "/api/data/";
            settings.Installation = installation;
            settings.ButlerName = "butler-" + installation;
            return settings;
        }

        [Fact]
        public void Connect_registers_a_new_instance_and_saves_it_then_checks_it()
        {
            var settings = Settings("273004");
            var service = new ButlerDataService(settings);

            var id = service.Connect();
            Assert.NotNull(id);
            // Connect writes the new id to the settings file, not only into memory.
            Assert.Equal(id, ServerButlerSettings.Load(settings.Settingspath).InstanceID);
            var registered = TestHost.StandIn.Data.Items("273004").Single();
            Assert.Equal("butler-273004", registered["ComputerName"].ToString());

            // A known id is reused and causes no second registration.
            Assert.Equal(id, service.Connect());
            Assert.Single(TestHost.StandIn.Data.Items("273004"));

            var unknown = Guid.NewGuid();
            // The server does not know this id, so Connect registers again and replaces it with a
            // new one. That leaves two items, and the last one carries the new id.
            settings.InstanceID = unknown;
            var again = service.Connect();
            Assert.NotEqual(unknown, again);
            Assert.Equal(2, TestHost.StandIn.Data.Items("273004").Count);
            Assert.Equal(again, new Guid(TestHost.StandIn.Data.Items("273004").Last()["ID"].ToString()));
        }

        [Fact]
        public void Not_executed_jobs_come_with_their_descriptions_and_reports_reach_the_service()
        {
            var settings = Settings("273001");
            var service = new ButlerDataService(settings);
            service.Connect();

            var job = service.GetNotExecutedJobs().Single();
            Assert.Equal(new Guid("b1000000-0000-4000-8000-000000000011"), job.ID);
            Assert.Equal("p1", job.Parameters);
            Assert.Equal("1 + 1", job.Description.Activity);

            job.Executed = true;
            job.Succeeded = true;
            job.Result = "2";
            service.UpdateJob(job);
            // UpdateJob writes the result into the server's item for that job, and the job then
            // drops out of the not-executed list.
            var stored = TestHost.StandIn.Data.Items("273001").Single(x => x["ID"].ToString() == job.ID.ToString());
            Assert.Equal("2", stored["Result"].ToString());
            Assert.DoesNotContain(service.GetNotExecutedJobs(), x => x.ID == job.ID);

            service.UpdateButlerStatus();
            // UpdateButlerStatus writes into the butler's own item, which is found by the
            // InstanceID that Connect set.
            var butler = TestHost.StandIn.Data.Items("273001").Single(x => x["ID"].ToString() == settings.InstanceID.ToString());
            Assert.Equal("273001", butler["Installation"].ToString());
            Assert.Equal(settings.TerminalType, butler["TerminalType"].ToString());
        }

        [Fact]
        public void Permanent_redirect_rewrites_and_saves_the_job_server_url()
        {
            var settings = Settings("273002");
            var service = new ButlerDataService(settings);

            Assert.NotNull(service.Connect());
            // The redirect moves the butler from 273002 to 273003. The rewritten URL has no
            // trailing slash and is both kept in memory and saved. Registration happens only on
            // 273003.
            Assert.Equal(TestHost.Url + "/273003/api/data", settings.JobServerUrl);
            Assert.Equal(settings.JobServerUrl, ServerButlerSettings.Load(settings.Settingspath).JobServerUrl);
            Assert.Single(TestHost.StandIn.Data.Items("273003"));
            Assert.Empty(TestHost.StandIn.Data.Items("273002"));
        }
    }
}
