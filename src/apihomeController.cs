/*
 * Exposes HTTP endpoints that relay requests to a SOAP appointment service: each action builds a
 * SOAP envelope as a string, posts it as text/xml to the same relative path on the injected
 * HttpClient, and returns the reply. The lookup actions (branches, departments, doctors, open
 * slots) and the slot reservation return a non-success status code unchanged, and otherwise
 * convert the whole SOAP reply to JSON. SaveAppointment instead escapes caller-supplied patient
 * data into the envelope and reads the reply through ParseAppointmentResponse and GetFaultMessage.
 * It answers with only the appointment identifiers, a 400 carrying the SOAP fault text, or a 500.
 * The actions share no state apart from the client.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Galnonia.Randevu.Controllers
{
    /// <summary>
    /// The route resolves to "apihome", so the actions are reached at paths such as
    /// apihome/GetBranchList.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class apihomeController : ControllerBase
    {
        /// <summary>
        /// Every request goes through the relative path "erandevu.php", so this client must carry a
        /// BaseAddress; HttpClient rejects a relative URI when it has none.
        /// </summary>
        private readonly HttpClient _client;

        public apihomeController(HttpClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Takes no input; the hospital and query values are fixed in the envelope, so every call
        /// sends the same request.
        /// </summary>
        [HttpPost("GetBranchList")]
        public async Task<IActionResult> GetBranchList()
        {
            const string soapEnvelope = @"<?xml version=""1.0"" encoding=""UTF-8""?>
    <SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ns1=""http://203.0.113.10:8097/erandevu.php"">
        <SOAP-ENV:Body>
            <ns1:GetBranchListRequest>
                <Login>
                    <UserName>YOUR_USERNAME</UserName>
                    <PassWord>YOUR_PASSWORD</PassWord>
                </Login>
                <HospitalID>2</HospitalID>
                <QueryParams>0</QueryParams>
            </ns1:GetBranchListRequest>
        </SOAP-ENV:Body>
    </SOAP-ENV:Envelope>";

            const string endpoint = "erandevu.php";
            var httpContent = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");
            var response = await _client.PostAsync(endpoint, httpContent);

            // On a non-success status the reply body is discarded and only the upstream status
            // code is passed back with a short message.
            if(!response.IsSuccessStatusCode)
            {
                return StatusCode((int)response.StatusCode, "Failed to get branches.");
            }

            // LoadXml throws on a body that is not well-formed XML, and nothing here catches it,
            // so such a reply surfaces as an unhandled exception rather than a JSON answer.
            var responseXml = await response.Content.ReadAsStringAsync();
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseXml);
            // SerializeXmlNode keeps element names with their prefixes (for example
            // "SOAP-ENV:Envelope"), writes attributes with an "@" prefix, and turns repeated
            // sibling elements into arrays while a single one stays an object. Clients should
            // therefore expect a list with one item to arrive as an object rather than an array.
            var json = JsonConvert.SerializeXmlNode(xmlDoc, Newtonsoft.Json.Formatting.Indented);

            return Content(json, "application/json");
        }

        /// <summary>
        /// The branchId route value is bound as an int and placed straight into BranchID; the
        /// interpolated int needs no escaping.
        /// </summary>
        [HttpGet("GetDepartments/{branchId}")]
        public async Task<IActionResult> GetDepartments(int branchId)
        {
            string soapEnvelope = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
    <SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ns1=""http://203.0.113.10:8097/erandevu.php"">
        <SOAP-ENV:Body>
            <ns1:GetDepartmentListRequest>
                <Login>
                    <UserName>YOUR_USERNAME</UserName>
                    <PassWord>YOUR_PASSWORD</PassWord>
                </Login>
                <HospitalID>2</HospitalID>
                <BranchID>{branchId}</BranchID>
                <QueryParams>0</QueryParams>
            </ns1:GetDepartmentListRequest>
        </SOAP-ENV:Body>
    </SOAP-ENV:Envelope>";

            const string endpoint = "erandevu.php";
            var httpContent = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");
            var response = await _client.PostAsync(endpoint, httpContent);

            if(!response.IsSuccessStatusCode)
            {
                return StatusCode((int)response.StatusCode, "Failed to get departments.");
            }

            var responseXml = await response.Content.ReadAsStringAsync();
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseXml);
            var json = JsonConvert.SerializeXmlNode(xmlDoc, Newtonsoft.Json.Formatting.Indented);

            return Content(json, "application/json");
        }

        /// <summary>
        /// Same flow as GetDepartments, with both route values sent as BranchID and DepartmentID.
        /// </summary>
        [HttpGet("GetDoctors/{branchId}/{departmentId}")]
        public async Task<IActionResult> GetDoctors(int branchId, int departmentId)
        {
            string soapEnvelope = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ns1=""http://203.0.113.10:8097/erandevu.php"">
    <SOAP-ENV:Body>
        <ns1:GetDoctorListRequest>
            <Login>
                <UserName>YOUR_USERNAME</UserName>
                <PassWord>YOUR_PASSWORD</PassWord>
            </Login>
            <HospitalID>2</HospitalID>
            <BranchID>{branchId}</BranchID>
            <DepartmentID>{departmentId}</DepartmentID>
            <QueryParams>0</QueryParams>
        </ns1:GetDoctorListRequest>
    </SOAP-ENV:Body>
</SOAP-ENV:Envelope>";

            const string endpoint = "erandevu.php";
            var httpContent = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");
            var response = await _client.PostAsync(endpoint, httpContent);

            if(!response.IsSuccessStatusCode)
            {
                return StatusCode((int)response.StatusCode, "Failed to get doctors.");
            }

            var responseXml = await response.Content.ReadAsStringAsync();
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseXml);
            var json = JsonConvert.SerializeXmlNode(xmlDoc, Newtonsoft.Json.Formatting.Indented);

            return Content(json, "application/json");
        }

        /// <summary>
        /// Asks for free slots for one doctor in one department over the seven days starting now.
        /// </summary>
        [HttpGet("GetDoctorSlots/{doctorId}/{departmentId}")]
        public async Task<IActionResult> GetDoctorSlots(int doctorId, int departmentId)
        {
            // The window uses local server time, formatted without an offset, so the service reads
            // it in whatever zone it assumes. For example, a call at 09:00 on a Monday sends
            // StartTime at 09:00 that Monday and EndTime at 09:00 the following Monday.
            var now = DateTime.Now;
            string startTime = now.ToString("yyyy-MM-ddTHH:mm:ss");
            string endTime = now.AddDays(7).ToString("yyyy-MM-ddTHH:mm:ss");

            string soapEnvelope = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ns1=""http://203.0.113.10:8097/erandevu.php"">
  <SOAP-ENV:Body>
    <ns1:GetEmptySlotsForDoctorRequest>
      <Login>
        <UserName>YOUR_USERNAME</UserName>
        <PassWord>YOUR_PASSWORD</PassWord>
      </Login>
      <HospitalID>2</HospitalID>
      <DepartmentID>{departmentId}</DepartmentID>
      <DoctorID>{doctorId}</DoctorID>
      <StartTime>{startTime}</StartTime>
      <EndTime>{endTime}</EndTime>
    </ns1:GetEmptySlotsForDoctorRequest>
  </SOAP-ENV:Body>
</SOAP-ENV:Envelope>";

            const string endpoint = "erandevu.php";
            var httpContent = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");
            var response = await _client.PostAsync(endpoint, httpContent);

            if(!response.IsSuccessStatusCode)
            {
                return StatusCode((int)response.StatusCode, "Failed to get doctor slots.");
            }

            var responseXml = await response.Content.ReadAsStringAsync();
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseXml);
            var json = JsonConvert.SerializeXmlNode(xmlDoc, Newtonsoft.Json.Formatting.Indented);

            return Content(json, "application/json");
        }

        /// <summary>
        /// Posts only the slot id. The reply is returned as converted JSON without checking it for
        /// a SOAP fault, so a fault carried in a success response reaches the caller as ordinary
        /// JSON.
        /// </summary>
        [HttpPost("reserve-slot/{slotId}")]
        public async Task<IActionResult> ReserveSlot(int slotID)
        {
            var soapEnvelope = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
                <SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ns1=""http://203.0.113.10:8097/erandevu.php"">
                    <SOAP-ENV:Body>
                        <ns1:ReserveSlotRequest>
                            <Login>
                                <UserName>YOUR_USERNAME</UserName>
                                <PassWord>YOUR_PASSWORD</PassWord>
                            </Login>
                            <SlotID>{slotID}</SlotID>
                        </ns1:ReserveSlotRequest>
                    </SOAP-ENV:Body>
                </SOAP-ENV:Envelope>";

            var httpContent = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");

            var response = await _client.PostAsync(
                "erandevu.php", 
                httpContent);

            if (!response.IsSuccessStatusCode)
            {
                return StatusCode((int)response.StatusCode, "Rezervasyon işlemi sırasında bir hata oluştu.");
            }

            var responseXml = await response.Content.ReadAsStringAsync();
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseXml);

            var json = JsonConvert.SerializeXmlNode(
                xmlDoc, Newtonsoft.Json.Formatting.Indented);

            return Content(json, "application/json");
        }

        /// <summary>
        /// Unlike the other actions, this one reads the reply before looking at the status code. A
        /// SOAP fault sent with an error status is still parsed and reported as a 400 with the
        /// fault text, not passed through as the raw upstream code.
        /// </summary>
        [HttpPost("save-appointment")]
        public async Task<IActionResult> SaveAppointment([FromBody] AppointmentRequest request)
        {
            try
            {
                // Every request value goes through EscapeXml so that characters such as < or & in
                // a name cannot break the envelope; a null field becomes an empty element.
                var soapEnvelope = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
        <SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ns1=""http://203.0.113.10:8097/erandevu.php"">
            <SOAP-ENV:Body>
                <ns1:MakeAppointmentRequest>
                    <Login>
                        <UserName>YOUR_USERNAME</UserName>
                        <PassWord>YOUR_PASSWORD</PassWord>
                    </Login>
                    <SlotID>{EscapeXml(request.SlotID)}</SlotID>
                    <PatientData>
                        <TCKNo>{EscapeXml(request.TCKNo)}</TCKNo>
                        <PassportNo/>
                        <Name>{EscapeXml(request.Name)}</Name>
                        <Surname>{EscapeXml(request.Surname)}</Surname>
                        <FatherName>{EscapeXml(request.FatherName)}</FatherName>
                        <BirthDate>{EscapeXml(request.BirthDate)}</BirthDate>
                        <PhoneNumber>{EscapeXml(request.PhoneNumber)}</PhoneNumber>
                    </PatientData>
                    <IsIntermediateAppointment>false</IsIntermediateAppointment>
                    <AppType>0</AppType>
                </ns1:MakeAppointmentRequest>
            </SOAP-ENV:Body>
        </SOAP-ENV:Envelope>";

                var content = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");

                var response = await _client.PostAsync("erandevu.php", content);

                var responseContent = await response.Content.ReadAsStringAsync();

                // A body that is null or empty makes ParseAppointmentResponse throw, which the
                // catch below turns into a 500.
                var result = ParseAppointmentResponse(responseContent);

                // Success needs both a 2xx status and a reply with the appointment and GUID nodes;
                // only those two values are returned to the caller.
                if (response.IsSuccessStatusCode && !result.IsFault)
                {
                    return Ok(new { result.AppointmentID, result.GUID });
                }
                else if (result.IsFault)
                {
                    // The reply is parsed again to get the fault text. When IsFault came from a
                    // parse error rather than a SOAP Fault, this yields the default message, or it
                    // throws on malformed XML and ends in the catch's 500.
                    var faultMessage = GetFaultMessage(responseContent);
                    return BadRequest(new { Message = faultMessage });
                }
                else
                {
                    // Reached when the reply parsed without a fault but the HTTP status was not a
                    // success.
                    return StatusCode(500, "Rezervasyon işlemi sırasında bilinmeyen bir hata oluştu.");
                }
            }
            catch (Exception ex)
            {
                // The exception message is included in the 500 body sent to the caller.
                return StatusCode(500, $"İşlem sırasında bir hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with XML entities and returns
        /// null for null input, which interpolation then writes as nothing.
        /// </summary>
        private static string EscapeXml(object value)
        {
            return SecurityElement.Escape(value?.ToString());
        }

        /// <summary>
        /// Returns the text of the first SOAP Fault's faultstring child anywhere in the document,
        /// or the fixed default text when there is no Fault or no faultstring.
        /// </summary>
        private string GetFaultMessage(string responseContent)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseContent);

            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");

            var faultNode = xmlDoc.SelectSingleNode("//SOAP-ENV:Fault", nsmgr);

            if (faultNode != null)
            {
                // "faultstring" has no prefix, so it matches only a child element in no namespace,
                // which is how SOAP 1.1 faults carry it.
                return faultNode.SelectSingleNode("faultstring", nsmgr)?.InnerText ?? "Bilinmeyen hata.";
            }

            return "Bilinmeyen hata.";
        }

        /// <summary>
        /// Turns a MakeAppointment reply into an AppointmentResponse. After the empty-input check
        /// it never throws: missing nodes and malformed XML are folded into IsFault with a
        /// description in FaultString.
        /// </summary>
        private AppointmentResponse ParseAppointmentResponse(string responseContent)
        {
            // This check sits outside the try block, so the exception reaches the caller instead
            // of becoming a fault result.
            if (string.IsNullOrEmpty(responseContent))
            {
                throw new ArgumentException("Response content is null or empty.");
            }

            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseContent);

                var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
                // This prefix has to match the ns1 namespace used in the request envelopes, or the
                // result path below finds nothing.
                nsmgr.AddNamespace("ns1", "http://203.0.113.10:8097/erandevu.php");

                // A Fault takes priority, so the result nodes are not looked at when one is
                // present.
                var faultNode = xmlDoc.SelectSingleNode("//SOAP-ENV:Fault", nsmgr);
                if (faultNode != null)
                {
                    return new AppointmentResponse
                    {
                        IsFault = true,
                        FaultString = faultNode.SelectSingleNode("faultstring", nsmgr)?.InnerText ?? "Bilinmeyen hata."
                    };
                }

                // The result element must sit at exactly
                // Body/MakeAppointmentResponse/MakeAppointmentResult in the ns1 namespace, while
                // its AppointmentID and GUID children are matched only without a namespace.
                var resultNode = xmlDoc
                    .SelectSingleNode("//SOAP-ENV:Body/ns1:MakeAppointmentResponse/ns1:MakeAppointmentResult", nsmgr);

                var appointmentIdNode = resultNode?.SelectSingleNode("AppointmentID", nsmgr);
                var guidNode = resultNode?.SelectSingleNode("GUID", nsmgr);

                // Missing either value counts as a failure; this exception is caught below and
                // reported as a parse error rather than a SOAP fault.
                if (appointmentIdNode == null || guidNode == null)
                {
                    throw new Exception("AppointmentID or GUID not found in the response.");
                }

                return new AppointmentResponse
                {
                    AppointmentID = appointmentIdNode.InnerText,
                    GUID = guidNode.InnerText,
                    IsFault = false
                };
            }
            catch (Exception ex)
            {
                // FaultString is filled here and in the Fault branch, but SaveAppointment reads
                // the message again through GetFaultMessage and does not use it.
                return new AppointmentResponse
                {
                    IsFault = true,
                    FaultString = $"Error parsing the appointment response: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Set by ParseAppointmentResponse, either as a fault (IsFault and FaultString) or as a
        /// success (AppointmentID and GUID). The other pair stays null in each case.
        /// </summary>
        public class AppointmentResponse
        {
            public bool IsFault { get; set; }
            public string FaultString { get; set; }
            public string AppointmentID { get; set; }
            public string GUID { get; set; }
        }
    }
}
