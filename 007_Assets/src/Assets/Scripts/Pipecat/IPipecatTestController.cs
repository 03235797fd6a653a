public interface IPipecatTestController
{
}
