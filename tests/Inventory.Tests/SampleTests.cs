using System.Linq;
using Xunit;

namespace Inventory.Tests
{
    public class SampleTests
    {
        [Fact]
        public void SamplePlanDetectsThirteenRooms()
        {
            var d = SampleBuilder.Build();
            var rooms = d.Shapes.OfType<RoomShape>().ToList();
            Assert.Equal(13, rooms.Count);
            foreach (var r in rooms) System.Console.WriteLine(r.Apartment + "/" + r.Number + " " + r.Purpose + " " + r.Area + " pts=" + r.Points.Count);
        }
    }
}
