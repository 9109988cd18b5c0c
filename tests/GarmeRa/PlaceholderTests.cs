namespace Tests.GarmeRa;
public class PlaceholderTests { [Xunit.Fact] public void Runs() { } }
