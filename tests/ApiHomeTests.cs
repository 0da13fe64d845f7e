using System.Net;
using System.Net.Http.Json;
using ErandevuStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galnonia.Randevu.Tests
{
    // Starts the stand-in service on a free loopback port and the API pointed at it.
    public class ServiceFixture : IAsyncLifetime
    {
        private WebApplication _service;
        private WebApplicationFactory<Program> _api;

        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system choose a free port.
            _service = ErandevuService.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await _service.StartAsync();
            // Urls is read only after StartAsync, when it holds the address actually bound.
            var url = _service.Urls.First() + "/erandevu.php";
            _api = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseSetting("ErandevuUrl", url));
            Client = _api.CreateClient();
        }

        public async Task DisposeAsync()
        {
            await _api.DisposeAsync();
            await _service.DisposeAsync();
        }
    }

    // Answers every call with 200 and an empty SOAP body, as a service that lost its result would.
    public class EmptyReplyHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(@"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/""><SOAP-ENV:Body/></SOAP-ENV:Envelope>")
            });
        }
    }

    public class ApiHomeTests : IClassFixture<ServiceFixture>
    {
        private readonly HttpClient _client;

        public ApiHomeTests(ServiceFixture fixture)
        {
            _client = fixture.Client;
        }

        private async Task<JObject> GetJson(string url)
        {
            var response = await _client.GetAsync(url);
            // Checks the status before parsing, so a failed call fails here rather than as a JSON
            // parse error.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private static string[] Values(JObject json, string name)
        {
            // The recursive "$.." path collects every property with this name at any depth, in
            // document order. Numbers come back as their text, for example 20 as "20", which is
            // why the ID assertions compare strings.
            return json.SelectTokens($"$..{name}").Select(token => (string)token).ToArray();
        }

        private async Task<string[]> FreeSlots(string doctorAndDepartment)
        {
            // The argument is a doctor ID and a department ID as path segments, for example
            // "100/10".
            return Values(await GetJson($"/apihome/GetDoctorSlots/{doctorAndDepartment}"), "SlotID");
        }

        private Task<HttpResponseMessage> SaveAppointment(string slotId, string tckNo)
        {
            return _client.PostAsJsonAsync("/apihome/save-appointment", new
            {
                SlotID = int.Parse(slotId), TCKNo = tckNo, Name = "Ahmet", Surname = "Yıldız",
                FatherName = "Mustafa", BirthDate = "1980-01-01", PhoneNumber = "05551234567"
            });
        }

        [Fact]
        public async Task GetBranchList_returns_the_hospitals_branches()
        {
            var response = await _client.PostAsync("/apihome/GetBranchList", null);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(new[] { "Merkez", "Kadıköy" }, Values(JObject.Parse(await response.Content.ReadAsStringAsync()), "BranchName"));
        }

        [Fact]
        public async Task GetDepartments_returns_only_that_branchs_departments()
        {
            Assert.Equal(new[] { "20", "21" }, Values(await GetJson("/apihome/GetDepartments/2"), "DepartmentID"));
        }

        [Fact]
        public async Task GetDoctors_returns_only_that_departments_doctors()
        {
            // The segments are branch 1 and department 10, so doctor 110 of department 11 must not
            // appear.
            Assert.Equal(new[] { "100", "101" }, Values(await GetJson("/apihome/GetDoctors/1/10"), "DoctorID"));
        }

        [Fact]
        public async Task GetDoctorSlots_returns_free_slots_of_the_next_7_days()
        {
            var from = DateTime.Now.AddMinutes(-1);
            var times = Values(await GetJson("/apihome/GetDoctorSlots/100/10"), "StartTime").Select(DateTime.Parse).ToArray();

            Assert.NotEmpty(times);
            Assert.All(times, time => Assert.InRange(time, from, DateTime.Now.AddDays(7)));
        }

        [Fact]
        public async Task ReserveSlot_takes_the_slot_off_the_free_list()
        {
            var slotId = (await FreeSlots("100/10")).First();

            var response = await _client.PostAsync($"/apihome/reserve-slot/{slotId}", null);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.DoesNotContain(slotId, await FreeSlots("100/10"));
        }

        [Fact]
        public async Task SaveAppointment_returns_the_appointments_id_and_guid()
        {
            // Doctor 101 is used by no other test, so its first free slot is not taken by a
            // reservation elsewhere.
            var response = await SaveAppointment((await FreeSlots("101/10")).First(), "12345678901");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            // JObject lookups are case-sensitive, so these lowercase-first names pin the API's
            // JSON naming.
            Assert.False(string.IsNullOrEmpty((string)json["appointmentID"]));
            Assert.True(Guid.TryParse((string)json["guid"], out _));
        }

        [Fact]
        public async Task Service_faults_come_back_as_the_controllers_errors()
        {
            var departments = await _client.GetAsync("/apihome/GetDepartments/99");
            Assert.Equal(HttpStatusCode.InternalServerError, departments.StatusCode);
            Assert.Equal("Failed to get departments.", await departments.Content.ReadAsStringAsync());

            var slotId = (await FreeSlots("110/11")).First();
            await _client.PostAsync($"/apihome/reserve-slot/{slotId}", null);
            var reserveAgain = await _client.PostAsync($"/apihome/reserve-slot/{slotId}", null);
            Assert.Equal(HttpStatusCode.InternalServerError, reserveAgain.StatusCode);
            Assert.Equal("Rezervasyon işlemi sırasında bir hata oluştu.", await reserveAgain.Content.ReadAsStringAsync());

            var noTckNo = await SaveAppointment((await FreeSlots("110/11")).First(), "");
            Assert.Equal(HttpStatusCode.BadRequest, noTckNo.StatusCode);
            Assert.Equal("TCKNo is required.", (string)JObject.Parse(await noTckNo.Content.ReadAsStringAsync())["message"]);

            // ConfigureTestServices runs after Program's registrations, so the default client's
            // primary handler becomes EmptyReplyHandler and no call leaves the process. The using
            // statement disposes this extra factory when the test ends.
            using var emptyReplyApi = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
                services.AddHttpClient(string.Empty).ConfigurePrimaryHttpMessageHandler(() => new EmptyReplyHandler())));
            // The body carries only SlotID and TCKNo. The reply's empty SOAP Body holds no
            // AppointmentID or GUID, and the test expects a 400 for it.
            var noIds = await emptyReplyApi.CreateClient().PostAsJsonAsync("/apihome/save-appointment", new { SlotID = 1, TCKNo = "12345678901" });
            Assert.Equal(HttpStatusCode.BadRequest, noIds.StatusCode);
        }
    }
}
