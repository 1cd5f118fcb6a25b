/*
 * Writes definition files into a fresh temporary folder and checks what
 * ImagePyramid.ReadDefinitionFile returns for them. The cases are a single-channel pyramid, a
 * missing step, numbered channel folders, and a folder with neither. xUnit makes a new instance
 * for each test and disposes it afterwards, so each test gets its own folder and the folder is
 * deleted with all its contents.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace Rendario.Applications.Common.Pyramid.Tests
{
    public class DefinitionFileTests : IDisposable
    {
        /// <summary>
        /// A GUID name keeps parallel or leftover runs from sharing a folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private void WriteDefinition(string pyramidFolder, string stepAttribute)
        {
            // Creating the data folder also creates the pyramid folder above it.
            Directory.CreateDirectory(Path.Combine(pyramidFolder, "data"));
            // The attributes and metadata as WriteDefinitionFile writes them.
            File.WriteAllText(Path.Combine(pyramidFolder, "data", "pyramid.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<pyramid>\n" +
                "  <imageset url=\"l_{l}/c_{c}/tile_{r}.tif\" levels=\"4\" width=\"1600\" height=\"1100\" tileWidth=\"256\" tileHeight=\"128\" " + stepAttribute + " maxZoom=\"4\" subRect=\"100 50 1600 1100\" />\n" +
                "  <metadata>\n" +
                "    <physicalsize><x>1.500000e-003</x><y>1.050000e-003</y></physicalsize>\n" +
                "    <pixelsize><x>1.000000e-006</x><y>2.000000e-006</y></pixelsize>\n" +
                "  </metadata>\n</pyramid>\n");
        }

        [Fact]
        public void ReadsTheParametersThatWriteDefinitionFileWrites()
        {
            WriteDefinition(folder, "step=\"3\"");

            ImagePyramid.PyramidParameters parameters = ImagePyramid.ReadDefinitionFile(folder);

            // Forward slashes in the url come back as backslashes.
            Assert.Equal(@"l_{l}\c_{c}\tile_{r}.tif", parameters.FilePathTemplate);
            Assert.Equal(4, parameters.Levels);
            // The subRect gives the position from its first pair, 100 and 50.
            Assert.Equal(new Point(100, 50), parameters.ImagePos);
            // The size is the far corner minus the position: 1600 - 100 = 1500 and 1100 - 50 =
            // 1050.
            Assert.Equal(new Size(1500, 1050), parameters.ImageSize);
            Assert.Equal(new Size(256, 128), parameters.TileSize);
            Assert.Equal(3, parameters.Step);
            // RawValue gives meters, and twelve decimals allow for the exponent text parsed into
            // doubles.
            Assert.Equal(0.0015, parameters.PhysicalSize.Width.RawValue, 12);
            Assert.Equal(0.00105, parameters.PhysicalSize.Height.RawValue, 12);
            Assert.Equal(1e-6, parameters.PixelSize.Width.RawValue, 12);
            Assert.Equal(2e-6, parameters.PixelSize.Height.RawValue, 12);
            Assert.False(parameters.IsMultiChannel);
            Assert.Equal(1, parameters.Channels);
        }

        [Fact]
        public void MissingStepGivesTwo()
        {
            // An empty string leaves the step attribute out of the file.
            WriteDefinition(folder, "");

            Assert.Equal(2, ImagePyramid.ReadDefinitionFile(folder).Step);
        }

        [Fact]
        public void ChannelFoldersCountUpToTheFirstGapAndReadChannelZero()
        {
            // The definition sits in channel folder 0, which is the folder the values are read
            // from.
            WriteDefinition(Path.Combine(folder, "0"), "step=\"3\"");
            Directory.CreateDirectory(Path.Combine(folder, "1"));
            // Folder 2 is missing, so counting stops after 0 and 1, and folder 3 is never counted.
            Directory.CreateDirectory(Path.Combine(folder, "3"));

            ImagePyramid.PyramidParameters parameters = ImagePyramid.ReadDefinitionFile(folder);

            Assert.True(parameters.IsMultiChannel);
            Assert.Equal(2, parameters.Channels);
            Assert.Equal(3, parameters.Step);
            Assert.Equal(new Size(1500, 1050), parameters.ImageSize);
        }

        [Fact]
        public void FolderWithNeitherFileNorChannelsThrows()
        {
            // Folder 1 alone, without a data file or folder 0, is read as having no pyramid.
            Directory.CreateDirectory(Path.Combine(folder, "1"));

            Assert.Throws<InvalidDataException>(() => ImagePyramid.ReadDefinitionFile(folder));
        }
    }
}
