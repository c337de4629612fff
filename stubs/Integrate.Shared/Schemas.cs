/*
 * Replacement, written from its callers, for the maker's shared library: not the real thing.
 * The shapes that the service fills or reads: plain properties, whose JSON names come from the
 * snake_case default that the service sets at start (RequestId <-> request_id).
 */
using System.Collections.Generic;
using System.Linq;

namespace Integrate.SharedSchemas
{
    public class Site
    {
        public string Name { get; set; }

        public static List<Site> StringListToSiteList(List<string> names)
        {
            return names.Select(name => new Site { Name = name }).ToList();
        }
    }

    public class BaseRunningSettings
    {
        public List<Site> Sites { get; set; }

        public int Port { get; set; }
    }
}

namespace Integrate.SharedSchemas.ServiceManagement
{
    public enum MivabexServices
    {
        VisionMiteto
    }

    /// <summary>
    /// The settings file's shape.
    /// </summary>
    public class PmsServiceSettings
    {
        public string Service { get; set; }

        public int Port { get; set; }

        public bool Debug { get; set; }

        public string[] Sites { get; set; } = new string[0];
    }
}

namespace Integrate.SharedSchemas.SocketReturns
{
    public class Query
    {
        public string RequestId { get; set; }

        public string Request { get; set; }
    }

    public class SocketReturn
    {
        public string RequestId { get; set; }

        public string ReturnJson { get; set; }
    }
}

namespace Integrate.SharedSchemas.Requests
{
    public class Request
    {
        public string RequestId { get; set; }
    }

    public class RequestArrival
    {
        public string Tsid { get; set; }

        public string Dob { get; set; }

        public string IntegrationAppointmentId { get; set; }

        public string IntegrationPatientId { get; set; }
    }

    public class RequestDemographicsUpdate
    {
        public string PatientId { get; set; }
    }
}

namespace Integrate.SharedSchemas.LocalServiceApi.Appointment
{
    using Integrate.SharedSchemas.LocalServiceApi.Demographic;

    public class AppointmentType
    {
        public string RequestId { get; set; }

        public string IntegrationId { get; set; }

        public string IntegrationAppointmentTypeId { get; set; }

        public string IntegrationAppointmentTypeDescription { get; set; }
    }

    public class Location
    {
        public string RequestId { get; set; }

        public string IntegrationId { get; set; }

        public string IntegrationLocationId { get; set; }

        public string LocationName { get; set; }
    }

    public class AppointmentSlot
    {
        public string RequestId { get; set; }

        public string IntegrationId { get; set; }

        public string IntegrationAppointmentId { get; set; }

        public string IntegrationAppointmentTypeId { get; set; }

        public string IntegrationPatientId { get; set; }

        public string IntegrationDoctorId { get; set; }

        public string IntegrationLocationId { get; set; }

        public string StartDate { get; set; }

        public string EndDate { get; set; }

        public string SlotLength { get; set; }

        public string AppointmentStatus { get; set; }

        public PatientDemographics Demographics { get; set; }
    }

    public class Arrival
    {
        public string Type { get; set; }

        public string RequestId { get; set; }

        public string IntegrationId { get; set; }

        public string CoronaId { get; set; }

        public string Dob { get; set; }

        public string IntegrationAppointmentId { get; set; }

        public string IntegrationPatientId { get; set; }

        public bool Status { get; set; }

        public int Reason { get; set; }
    }

    public class AddAppointment
    {
    }
}

namespace Integrate.SharedSchemas.LocalServiceApi.Demographic
{
    public class PatientDemographics
    {
        public string RequestId { get; set; }

        public string IntegrationId { get; set; }

        public string IntegrationPatientId { get; set; }

        public string Title { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string LastName { get; set; }

        public string PreferredName { get; set; }

        public string Sex { get; set; }

        public string Dob { get; set; }

        public string PostCode { get; set; }

        public string InsuranceNo { get; set; }
    }

    public class DoctorDemographics
    {
        public string RequestId { get; set; }

        public string IntegrationId { get; set; }

        public string IntegrationDoctorId { get; set; }

        public string Title { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string IntegrationLocationId { get; set; }

        public string WaitingTime { get; set; }
    }
}
