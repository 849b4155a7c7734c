using System;
namespace DeviceConnectorExample
{
    // Plays the web page that hosts the control: prints each message received and sends each line of standard input.
    class Program
    {
        static void Main()
        {
            DeviceConnectorCOM.DeviceConnectorCOM control = new DeviceConnectorCOM.DeviceConnectorCOM();
            control.receiveMessage += Console.WriteLine;
            string line;
            // ReadLine returns null at end of input, which ends the loop and the program.
            while ((line = Console.ReadLine()) != null)
            {
                control.sendMessage(line);
            }
        }
    }
}
