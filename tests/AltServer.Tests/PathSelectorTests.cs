/*
 * Tests PathSelector parsing and the server's rewriting of findObject commands. In the integration
 * test the app reports its version through getServerVersion, and that answer decides how the
 * server handles later findObject commands. After "2.2.0" the server replaces path, cameraPath and
 * cameraBy with condition lists under gameFindObject, and it answers a bad path to the driver
 * itself. After "2.0.0" it forwards findObject unchanged. The unit tests parse paths directly and
 * check the steps, the condition kinds and the error text for each malformed path.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Nornenor.AltTester.Server;
using Nornenor.AltTester.Server.Utils;
using Xunit;

namespace AltServerTests
{
    public class PathSelectorTests : ServerTest
    {
        [Fact]
        public async Task FindCommandsAreTranslatedForNewerAppSdks()
        {
            Start();
            var (app, _) = await ConnectApp("appName=Game");
            TestClient driver = await Connect("/altws?appName=Game&driverType=python");
            await driver.Expect("driverRegistered");
            await app.Expect("DriverConnectedNotification");

            // Relays a getServerVersion round trip, with the app answering the driver's id and the
            // given version.
            async Task AppAnswersVersion(string version)
            {
                await driver.Send(Command("getServerVersion"));
                JToken asked = await app.NextJson();
                Assert.Equal("getServerVersion", (string)asked["commandName"]);
                string driverId = (string)asked["driverId"];
                await app.Send(Command("getServerVersion", driverId, version));
                await driver.Expect("getServerVersion");
            }
            // Builds a findObject with an empty camera path searched by name.
            JObject FindObject(string path)
            {
                JObject command = Command("findObject");
                command["path"] = path;
                command["cameraPath"] = "";
                command["cameraBy"] = "NAME";
                return command;
            }

            await AppAnswersVersion("2.2.0");
            // "//Canvas/Button[@tag=UI][0]" gives two steps. The first is a Descendants step for
            // Canvas. The second holds Name Button, PropertyEquals tag=UI and Index 0. The empty
            // camera path becomes a step whose only condition is Any.
            await driver.Send(FindObject("//Canvas/Button[@tag=UI][0]"));
            JObject translated = await app.Expect("gameFindObject");
            Assert.Null(translated["path"]);
            Assert.Null(translated["cameraPath"]);
            Assert.Null(translated["cameraBy"]);
            JArray steps = (JArray)translated["objectConditions"];
            Assert.Equal(2, steps.Count);
            Assert.Equal("Descendants", (string)steps[0]["Bound"]);
            Assert.Equal(new[] { "Name", "PropertyEquals", "Index" }, steps[1]["Conditions"].Select(condition => (string)condition["Kind"]));
            Assert.Equal("Any", (string)translated["cameraConditions"][0]["Conditions"][0]["Kind"]);

            // "Canvas" has no leading slash, so the driver gets an invalidPath error and nothing
            // is forwarded.
            await driver.Send(FindObject("Canvas"));
            JObject error = await driver.Expect("findObject");
            Assert.Equal("invalidPath", (string)error["error"]["type"]);

            await AppAnswersVersion("2.0.0");
            await driver.Send(FindObject("//Canvas"));
            JObject unchanged = await app.NextJson() as JObject;
            Assert.Equal("findObject", (string)unchanged["commandName"]);
            Assert.Equal("//Canvas", (string)unchanged["path"]);
        }

        [Fact]
        public void ConditionFormsAndParentStep()
        {
            var steps = new PathSelector("/Canvas//*[contains(@text,Play)][@name=Start Button][-1]/..").BoundConditions;

            Assert.Equal(new[] { Bound.Children, Bound.Descendants, Bound.Parent }, steps.Select(step => step.Bound));
            Assert.Equal("Canvas", steps[0].Conditions.Single().Name);
            var conditions = steps[1].Conditions;
            Assert.Equal(new[] { ConditionKind.Any, ConditionKind.Contains, ConditionKind.PropertyEquals, ConditionKind.Index }, conditions.Select(condition => condition.Kind));
            Assert.Equal(("text", "Play"), (conditions[1].Property, conditions[1].Value));
            Assert.Equal(("name", "Start Button"), (conditions[2].Property, conditions[2].Value));
            Assert.Equal(-1, conditions[3].Index);
            Assert.Empty(steps[2].Conditions);
        }

        [Theory]
        [InlineData("", "empty")]
        [InlineData("Canvas", "does not start with / or //")]
        [InlineData("/../Canvas", "starts with /..")]
        [InlineData("//Canvas/", "ends with /")]
        [InlineData("//Canvas//", "ends with //")]
        [InlineData("//Canvas/[0]", "has no name or *")]
        [InlineData("//Canvas[0", "is not closed")]
        [InlineData("//Canvas[]", "empty bracket")]
        [InlineData("//Canvas[@name]", "is none of")]
        [InlineData("//Canvas[1.5]", "is no integer")]
        public void InvalidPathsAreRefused(string path, string message)
        {
            // Each row pairs a malformed path with a fragment of the exception message it must
            // produce.
            var exception = Assert.Throws<InvalidPathException>(() => new PathSelector(path));
            Assert.Contains(message, exception.Message);
        }
    }
}
