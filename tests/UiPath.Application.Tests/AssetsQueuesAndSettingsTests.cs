/*
 * Runs asset, queue and settings scenarios end to end against services resolved from the shared
 * ApplicationFixture. Each service call goes through _fixture.Call. The xunit collection shares
 * the fixture, so robots, queues and settings created here stay for other tests in the collection.
 * The tests check resolved values and the exceptions or refusals returned for unknown names,
 * missing robots and repeated deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.UI;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Assets;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.Core.Exceptions;
using UiPath.Core.Model;
using UiPath.Core.Model.Assets;
using UiPath.Core.Services;
using UiPath.Core.Settings;
using Xunit;

namespace UiPath.Application.Tests
{
    [Collection(ApplicationCollection.Name)]
    public class AssetsQueuesAndSettingsTests
    {
        private readonly ApplicationFixture _fixture;

        public AssetsQueuesAndSettingsTests(ApplicationFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task AssetsGiveEachRobotItsValue()
        {
            var assets = _fixture.Resolve<IAssetsService>();
            var robot = await _fixture.Call(() => _fixture.Resolve<IRobotsService>().CreateAsync(new RobotDto { Name = "AssetBot", MachineName = "MA", LicenseKey = "LKA", Type = RobotType.Unattended, Username = "corp\\a" }));
            // The robot's key is read through RobotsManager, because GetAssetByNameForRobot takes
            // a key while the created DTO is used only for its Id.
            var robotKey = await _fixture.Call(() => Task.FromResult(_fixture.Resolve<RobotsManager>().FindAll().Single(r => r.Id == robot.Id).Key));
            await _fixture.Call(() => assets.CreateAsync(new AssetDto { Name = "Greeting", ValueScope = AssetValueScope.Global, ValueType = AssetValueType.Text, StringValue = "hello" }));
            var count = await _fixture.Call(() => assets.CreateAsync(new AssetDto { Name = "Count", ValueScope = AssetValueScope.Global, ValueType = AssetValueType.Text, StringValue = "x" }));
            // "Count" is created as text and then updated to the integer 7, so the later IntValue
            // check shows that the update changed both type and value.
            await _fixture.Call(() => assets.UpdateAsync(new AssetDto { Id = count.Id, Name = "Count", ValueScope = AssetValueScope.Global, ValueType = AssetValueType.Integer, IntValue = 7 }));
            await _fixture.Call(() => assets.CreateAsync(new AssetDto
            {
                Name = "Login", ValueScope = AssetValueScope.PerRobot, ValueType = AssetValueType.Text,
                RobotValues = new List<AssetRobotValueDto> { new AssetRobotValueDto { RobotId = robot.Id, StringValue = "svc" } }
            }));

            // A global asset gives the same value to whichever robot asks.
            Assert.Equal("hello", (await _fixture.Call(() => Task.FromResult(assets.GetAssetByNameForRobot("Greeting", robotKey)))).StringValue);
            var login = await _fixture.Call(() => Task.FromResult(assets.GetAssetByNameForRobot("Login", robotKey)));
            Assert.Equal("svc", login.StringValue);
            Assert.Equal(7, (await _fixture.Call(() => Task.FromResult(assets.GetAssetByNameForRobot("Count", robotKey)))).IntValue);

            // A key that matches no robot gives NotFoundException, even for an asset that exists.
            await Assert.ThrowsAsync<NotFoundException>(() => _fixture.Call(() => Task.FromResult(assets.GetAssetByNameForRobot("Login", Guid.NewGuid().ToString()))));
            // A per-robot value for an id expected to match no robot makes creation fail with
            // BadRequestException.
            await Assert.ThrowsAsync<BadRequestException>(() => _fixture.Call(() => assets.CreateAsync(new AssetDto
            {
                Name = "Orphan", ValueScope = AssetValueScope.PerRobot, ValueType = AssetValueType.Text,
                RobotValues = new List<AssetRobotValueDto> { new AssetRobotValueDto { RobotId = 987654, StringValue = "x" } }
            })));
        }

        [Fact]
        public async Task QueueItemsAreAddedListedAndOnlyNewOnesDeleted()
        {
            var queues = _fixture.Resolve<IQueueDefinitionsService>();
            var items = _fixture.Resolve<IQueueItemsService>();
            await _fixture.Call(() => queues.CreateAsync(new QueueDefinitionDto { Name = "Invoices", MaxNumberOfRetries = 1 }));
            var item = await _fixture.Call(() => items.CreateNextItem(new QueueItemDataDto
            {
                Name = "Invoices", Reference = " INV-1 ", Priority = UiPath.Core.Model.Queues.QueueItemPriority.High,
                SpecificContent = new QueueItemSpecificContent { DynamicProperties = { ["Amount"] = 42L } }
            }));
            Assert.Equal(ProcessingStatus.New, item.Status);
            // The reference was sent as " INV-1 " and comes back with the spaces trimmed.
            Assert.Equal("INV-1", item.Reference);

            var listed = await _fixture.Call(() => items.FindAllAsync(new AllQuery<QueueItemDto, long>(), CancellationToken.None));
            var stored = listed.Data.Single(i => i.Id == item.Id);
            // Convert.ToInt64 compares the amount whatever numeric type the stored property comes
            // back as.
            Assert.Equal(42L, Convert.ToInt64(stored.SpecificContent.DynamicProperties["Amount"]));

            var version = new[] { new LongVersionedEntity { Id = item.Id, RowVersion = stored.RowVersion } };
            Assert.True((await _fixture.Call(() => items.UpdateStatusBulkAsync(version, ProcessingStatus.Deleted))).Success);
            var again = await _fixture.Call(() => items.FindAllAsync(new AllQuery<QueueItemDto, long>(), CancellationToken.None));
            // The row version is read again after the first delete, so the second call is judged
            // on the item's status with a current version.
            var deleted = new[] { new LongVersionedEntity { Id = item.Id, RowVersion = again.Data.Single(i => i.Id == item.Id).RowVersion } };
            var refused = await _fixture.Call(() => items.UpdateStatusBulkAsync(deleted, ProcessingStatus.Deleted));
            // A refused item is reported in FailedItems with a message rather than thrown.
            Assert.Equal(new[] { item.Id }, refused.FailedItems);
            Assert.Contains(UiPath.Application.Resources.Messages.NewStatusNotApplicableUpdateError, refused.Message);

            // Adding to a queue name with no definition gives NotFoundException.
            await Assert.ThrowsAsync<NotFoundException>(() => _fixture.Call(() => items.CreateNextItem(new QueueItemDataDto { Name = "NoSuchQueue" })));
        }

        [Fact]
        public async Task SettingsAreChangedForTheTenantAndUnknownOnesRefused()
        {
            var settings = _fixture.Resolve<ISettingsService>();
            await _fixture.Call(() => settings.UpdateAsync(new SettingsDto { Name = UiPathSettingNames.CustomTitle, Value = "Ops" }));
            Assert.Equal("Ops", await _fixture.Call(() => Task.FromResult(settings.GetSettingValue(UiPathSettingNames.CustomTitle))));

            await _fixture.Call(() => settings.UpdateAsync(new SettingsDto { Name = UiPathSettingNames.NuGetPackagesApiKey, Value = "key-123" }));
            var listed = await _fixture.Call(() => Task.FromResult(settings.FindAll(new AllQuery<SettingsDto, string>())));
            // The API key's value must not appear anywhere in the listing.
            Assert.DoesNotContain(listed.Data, s => s.Value == "key-123");

            await _fixture.Call(() => settings.UpdateAsync(new SettingsDto { Name = UiPathSettingNames.CustomTitle, Value = "Data Source=db;password=s3cret" }));
            listed = await _fixture.Call(() => Task.FromResult(settings.FindAll(new AllQuery<SettingsDto, string>())));
            // A value shaped like a connection string must not show its password in the listing.
            Assert.DoesNotContain(listed.Data, s => s.Value != null && s.Value.Contains("s3cret"));

            // An unknown setting name is rejected with an AbpException or a subclass of it.
            await Assert.ThrowsAnyAsync<Abp.AbpException>(() => _fixture.Call(() => settings.UpdateAsync(new SettingsDto { Name = "No.Such.Setting", Value = "x" })));
        }
    }
}
