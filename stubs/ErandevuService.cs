// Stand-in for the hospital's appointment SOAP service (erandevu.php), which can't be reached here.
// It is not part of the product: it lets the API run and be tested on this machine, with its
// branches, departments, doctors and slots kept in memory.
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace ErandevuStub
{
    public class ErandevuService
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Ns1 = "http://203.0.113.10:8097/erandevu.php";
        private const int HospitalID = 2;

        private record Branch(int ID, string Name);
        private record Department(int ID, int BranchID, string Name);
        private record Doctor(int ID, int DepartmentID, string Name);

        private class Slot
        {
            public int ID { get; init; }
            public int DoctorID { get; init; }
            public DateTime Time { get; init; }
            public string State { get; set; } = "free";
        }

        private readonly Branch[] _branches = { new(1, "Merkez"), new(2, "Kadıköy") };

        private readonly Department[] _departments =
        {
            new(10, 1, "Kardiyoloji"), new(11, 1, "Dahiliye"),
            new(20, 2, "Göz Hastalıkları"), new(21, 2, "Dahiliye")
        };

        private readonly Doctor[] _doctors =
        {
            new(100, 10, "Dr. Ayşe Yılmaz"), new(101, 10, "Dr. Mehmet Demir"), new(110, 11, "Dr. Zeynep Kaya"),
            new(200, 20, "Dr. Ali Çelik"), new(210, 21, "Dr. Elif Şahin")
        };

        private readonly List<Slot> _slots = new();
        private int _lastAppointmentID;

        // Weekdays 09:00-17:00, 20 minutes a slot, over the two weeks from start.
        public ErandevuService(DateTime start)
        {
            foreach (var doctor in _doctors)
                for (var day = start.Date; day < start.Date.AddDays(14); day = day.AddDays(1))
                    if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                        for (var time = day.AddHours(9); time < day.AddHours(17); time = time.AddMinutes(20))
                            _slots.Add(new Slot { ID = _slots.Count + 1, DoctorID = doctor.ID, Time = time });
        }

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var service = new ErandevuService(DateTime.Now);

            app.MapPost("/erandevu.php", async (HttpRequest request) =>
            {
                try
                {
                    var envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
                    var operation = envelope.Root.Element(Soap + "Body").Elements().First();
                    var answer = service.Answer(operation);
                    return Envelope(200, new XElement(Ns1 + operation.Name.LocalName.Replace("Request", "Response"), answer));
                }
                catch (Exception ex)
                {
                    return Envelope(500, new XElement(Soap + "Fault",
                        new XElement("faultcode", "SOAP-ENV:Client"), new XElement("faultstring", ex.Message)));
                }
            });

            return app;
        }

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        private static IResult Envelope(int statusCode, XElement body)
        {
            var envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "SOAP-ENV", Soap), new XAttribute(XNamespace.Xmlns + "ns1", Ns1),
                new XElement(Soap + "Body", body));
            return Results.Content(envelope.ToString(), "text/xml", Encoding.UTF8, statusCode);
        }

        private object Answer(XElement operation)
        {
            string Value(string name) => operation.Descendants(name).FirstOrDefault()?.Value;
            int Id(string name) => int.TryParse(Value(name), out var id) ? id : 0;
            T Find<T>(IEnumerable<T> items, Func<T, int> idOf, string name)
            {
                var id = Id(name);
                return items.FirstOrDefault(item => idOf(item) == id) ?? throw new KeyNotFoundException($"Unknown {name}: {Value(name)}");
            }
            void CheckHospital()
            {
                if (Id("HospitalID") != HospitalID)
                    throw new KeyNotFoundException($"Unknown HospitalID: {Value("HospitalID")}");
            }

            lock (_slots)
            {
                switch (operation.Name.LocalName)
                {
                    case "GetBranchListRequest":
                    {
                        CheckHospital();
                        return _branches.Select(b => new XElement("Branch",
                            new XElement("BranchID", b.ID), new XElement("BranchName", b.Name))).ToArray();
                    }
                    case "GetDepartmentListRequest":
                    {
                        CheckHospital();
                        var branch = Find(_branches, b => b.ID, "BranchID");
                        return _departments.Where(d => d.BranchID == branch.ID).Select(d => new XElement("Department",
                            new XElement("DepartmentID", d.ID), new XElement("DepartmentName", d.Name))).ToArray();
                    }
                    case "GetDoctorListRequest":
                    {
                        CheckHospital();
                        var branch = Find(_branches, b => b.ID, "BranchID");
                        var department = Find(_departments.Where(d => d.BranchID == branch.ID), d => d.ID, "DepartmentID");
                        return _doctors.Where(d => d.DepartmentID == department.ID).Select(d => new XElement("Doctor",
                            new XElement("DoctorID", d.ID), new XElement("DoctorName", d.Name))).ToArray();
                    }
                    case "GetEmptySlotsForDoctorRequest":
                    {
                        CheckHospital();
                        var department = Find(_departments, d => d.ID, "DepartmentID");
                        var doctor = Find(_doctors.Where(d => d.DepartmentID == department.ID), d => d.ID, "DoctorID");
                        var start = DateTime.Parse(Value("StartTime"), CultureInfo.InvariantCulture);
                        var end = DateTime.Parse(Value("EndTime"), CultureInfo.InvariantCulture);
                        return _slots.Where(s => s.DoctorID == doctor.ID && s.State == "free" && s.Time >= start && s.Time <= end)
                            .Select(s => new XElement("Slot", new XElement("SlotID", s.ID), new XElement("StartTime", s.Time.ToString("s"))))
                            .ToArray();
                    }
                    case "ReserveSlotRequest":
                    {
                        var slot = Find(_slots, s => s.ID, "SlotID");
                        if (slot.State != "free")
                            throw new InvalidOperationException($"Slot {slot.ID} is {slot.State}, not free.");
                        slot.State = "reserved";
                        return new XElement("SlotID", slot.ID);
                    }
                    case "MakeAppointmentRequest":
                    {
                        var slot = Find(_slots, s => s.ID, "SlotID");
                        if (slot.State == "booked")
                            throw new InvalidOperationException($"Slot {slot.ID} is already booked.");
                        if (new[] { "TCKNo", "Name", "Surname" }.FirstOrDefault(name => string.IsNullOrWhiteSpace(Value(name))) is { } missing)
                            throw new ArgumentException($"{missing} is required.");
                        slot.State = "booked";
                        return new XElement(Ns1 + "MakeAppointmentResult",
                            new XElement("AppointmentID", ++_lastAppointmentID), new XElement("GUID", Guid.NewGuid()));
                    }
                    default:
                        throw new NotSupportedException($"Unknown operation: {operation.Name.LocalName}");
                }
            }
        }
    }
}
