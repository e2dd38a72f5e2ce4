namespace ElneRel.Models
{
    /// <summary>
    /// The calls the download server answers.
    /// </summary>
    interface I8DioServerAPI
    {
        ProductsData GetProductData(string serialCode, string clientOs, string applicationVersion);

        Messages GetMessages(string serialCode);

        string GetHelpInstructions();
    }
}
