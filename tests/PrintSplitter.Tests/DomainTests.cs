using PrintSplitter.Domain;

namespace PrintSplitter.Tests;

public class DomainPlaceholderTests
{
}
