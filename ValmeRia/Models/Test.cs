/*
 * Declares an internal Test class whose only member is an empty constructor.
 */
using ValmeRia.Services;

namespace ValmeRia.Models
{
    class Test
    {
        public Test()
        {
        }
    }
}
