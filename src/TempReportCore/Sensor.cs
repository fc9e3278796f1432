/*
 * Names sensors by explicit numeric codes that start at 3, not 0.
 */
using Newtonsoft.Json;
using Serializer;


namespace TempReportCore
{   
    public enum Sensor
    {
        BatterySensor = 3,
        Sensor1 = 4,
        Sensor2 = 5,
        Sensor3 = 6,
    }
}
