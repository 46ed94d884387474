// Stand-in for the physics framework's base address control codes (Agilent.Physics.Hardware),
// which are not available here. Only the code the library uses exists.
namespace Agilent.Physics.Hardware
{
    /// <summary>
    /// Control codes that every address class answers.
    /// </summary>
    public enum BaseCtrl
    {
        /// <summary>
        /// Asks an I2C address for the bus address it is reached through. The library's addresses
        /// answer code 0 with their address or offset, and the I2C masters pass this code on to
        /// those addresses, so the code is 0.
        /// </summary>
        I2C_CLASS_ADDR_SIZE = 0
    }
}
