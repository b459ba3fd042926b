/*
 * Builds an AlignmentFixture from a text file with one feature per line: the first space- or
 * tab-separated token names the feature type, and the whole line goes to that feature's
 * constructor. Lines with fewer than two tokens or an unknown type are skipped. Any exception,
 * whether from reading the file or from a feature constructor, yields null instead of a fixture.
 */
using System;
using System.IO;

namespace SensorTester.Models.AutoAlignment
{
    public static class AlignmentFixtureReader
    {
        public static AlignmentFixture ReadFromFile(string fileName)
        {
            var fixture = new AlignmentFixture();
            try
            {
                var lines = File.ReadAllLines(fileName);
                foreach (var line in lines)
                {
                    var data = line.Split(new[] {" ", "\t"}, StringSplitOptions.RemoveEmptyEntries);
                    if (data.Length <= 1)
                        continue;
                    switch (data[0])
                    {
                        case "LineFeature":
                            fixture.Add(new LineFeature(line));
                            break;
                        case "CircleFeature":
                            fixture.Add(new CircleFeature(line));
                            break;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return fixture;
        }
    }
}
