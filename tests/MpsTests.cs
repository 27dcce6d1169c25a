/*
 * Checks that a raw record letter, a format-version letter and a program-version number cast
 * straight to their named enum members.
 */
using Mps;
using Xunit;

namespace TrackReaderTests
{
	public class MpsTests
	{
		[Fact]
		public void RecordLetterAndVersionCodesReadIntoTheirMembers()
		{
			Assert.Equal(RecordTypes.WayPoint, (RecordTypes)'W');
			Assert.Equal(FileFormatVersions.VFrom5_0To6_0From, (FileFormatVersions)'i');
			Assert.Equal(ProgramVersions.V5_40, (ProgramVersions)0x01F8);
		}
	}
}
