namespace Grasshopper { }
