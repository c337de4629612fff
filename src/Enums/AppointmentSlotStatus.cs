/*
 * Names the states of an appointment slot. The request handler derives NotArrived, Waiting,
 * UnderWay and Finished from the slot's times and sends the number; the worker's lists ask for
 * Booked (not yet arrived) and Arrived (waiting), which are those same numbers.
 */
namespace IntegrateVisionMitetoService.Enums
{
    public enum AppointmentSlotStatus
    {
        NotArrived = 1,
        Booked = NotArrived,
        Waiting = 2,
        Arrived = Waiting,
        UnderWay = 3,
        Finished = 4,
        Cancelled = 5
    }
}
