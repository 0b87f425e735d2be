using Autodesk.AutoCAD.ApplicationServices;
using Peltaren.Services;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class LetterTests
    {
        [Fact]
        public void LettersFollowTheDrawingThatBecomesActive()
        {
            // the start's order (Commands.Initialize)
            LetterAssignments.HookDocumentEvents();
            LetterAssignments.EnsureBoundToActiveDocument();
            var a = TestHost.Open("A.dwg");
            LetterAssignments.Map["150-S"] = "A";
            LetterAssignments.ExpectedCount["150-S"] = 4;

            var b = TestHost.Open("B.dwg");
            // Letters are kept per drawing. B starts empty, and switching back restores A's map
            // and expected counts.
            Assert.Empty(LetterAssignments.Map);
            LetterAssignments.Map["150-S"] = "C";

            TestHost.Activate(a);
            Assert.Equal("A", LetterAssignments.Map["150-S"]);
            Assert.Equal(4, LetterAssignments.ExpectedCount["150-S"]);
            TestHost.Activate(b);
            Assert.Equal("C", LetterAssignments.Map["150-S"]);
            TestHost.Close(a);
            TestHost.Close(b);
        }
    }
}
