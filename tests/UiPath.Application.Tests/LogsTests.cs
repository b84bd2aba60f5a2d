/*
 * Writes a robot log record through the logs service inside a request and expects a record with no
 * message to be refused with a FormatException. It then lists all logs, finds the written record
 * by its message, and checks its level and robot name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using Xunit;

namespace UiPath.Application.Tests
{
    [Collection(ApplicationCollection.Name)]
    public class LogsTests
    {
        private readonly ApplicationFixture _fixture;

        public LogsTests(ApplicationFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task RobotLogsAreStoredAndListed()
        {
            var logs = _fixture.Resolve<ILogsService>();
            await _fixture.Call(() =>
            {
                logs.WriteLog(JObject.Parse("{ 'message': 'Invoice 7 processed', 'level': 'Warn', 'robotName': 'LogBot', 'processName': 'Invoices', 'timeStamp': '2026-12-13T10:00:00Z' }"));
                return Task.CompletedTask;
            });
            // Called outside Call, with no session or unit of work, so the record must be refused
            // on its content alone.
            Assert.Throws<FormatException>(() => logs.WriteLog(JObject.Parse("{ 'level': 'Info' }")));

            var listed = await _fixture.Call(() => Task.FromResult(logs.FindAll(new AllQuery<LogDto, long>()).Data.ToList()));
            var log = listed.Single(l => l.Message == "Invoice 7 processed");
            Assert.Equal(LogLevel.Warn, log.Level);
            Assert.Equal("LogBot", log.RobotName);
        }
    }
}
