/*
 * Derives a page count from a total row count and a page size.
 */
namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class PagingInfo
    {
        public int numOfRows;
        public int pageCount;

        public PagingInfo(int nResults, int pageSize)
        {
            numOfRows = nResults;
            // Ceiling division: 45 rows with size 10 gives 54 / 10 = 5 pages; a pageSize of 0
            // throws.
            pageCount = (nResults + (pageSize - 1)) / pageSize;
        }
    }
}
