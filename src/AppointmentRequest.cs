/*
 * Holds one booking request: the chosen slot's numeric ID plus the patient's identity and contact
 * details, all as text.
 */
namespace Galnonia.Randevu
{
    public class AppointmentRequest
    {
        public int SlotID { get; set; }
        public string TCKNo { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string FatherName { get; set; }
        public string BirthDate { get; set; }
        public string PhoneNumber { get; set; }
    }
}
