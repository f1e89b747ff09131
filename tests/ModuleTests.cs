/*
 * Tests the Get-VsPackage and Initialize-VsPackage cmdlets by running them in a fresh Pipeline
 * into which their assembly is imported. They read the package entries written under the IDE's
 * registry root plus _Config\Packages and load packages through the IDE's shell. Tests that add a
 * registry key or change the root undo it in finally, because the IDE and the registry are shared.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Microsoft.Win32;
using PowerGUIVsx;
using PowerGuiVsx.Module;
using PowerGuiVsx.Module.Objects;
using Xunit;

namespace Tests
{
    [Collection("ide")]
    public class ModuleTests
    {
        private readonly IdeFixture _ide;

        public ModuleTests(IdeFixture ide)
        {
            _ide = ide;
        }

        /// <summary>
        /// A new pipeline per call keeps Output, Errors and Verbose apart for each command line.
        /// </summary>
        private static Pipeline Invoke(string line, params object[] input)
        {
            var pipeline = new Pipeline();
            pipeline.Import(typeof(GetVsPackageCommand).Assembly);
            pipeline.Invoke(line, input);
            return pipeline;
        }

        /// <summary>
        /// The same key under which Ide.Register writes entries and from which Ide.LoadPackage
        /// reads them.
        /// </summary>
        private string PackagesKey
        {
            get { return _ide.Ide.RegistryRoot + @"_Config\Packages"; }
        }

        [Fact]
        public void GetVsPackageListsTheRegisteredPackagesWhichInitializeVsPackageLoads()
        {
            Pipeline listed = Invoke("Get-VsPackage");
            VsPackage package = listed.Output.Cast<VsPackage>().Single(p => p.Id == typeof(PowerGUIVsxPackage).GUID);
            // The expected values are the ones Ide.Register writes from the package type and its
            // assembly's attributes.
            Assert.Equal(typeof(PowerGUIVsxPackage).FullName, package.Class);
            Assert.Equal(typeof(PowerGUIVsxPackage).Assembly.FullName, package.AssemblyName);
            Assert.Equal(typeof(PowerGUIVsxPackage).Assembly.Location, package.CodeBase);
            Assert.Equal("PowerGuiVsx", package.ProductName);
            Assert.Equal("LorleFen", package.CompanyName);
            Assert.Equal(typeof(PowerGUIVsxPackage).Assembly.GetName().Version, package.ProductVersion);
            Assert.Empty(listed.Errors);

            // The package is loaded twice, by pipe and by -Guid; the IDE hands back the already
            // sited instance on the second load, and neither load may give an error.
            Assert.Empty(Invoke("Get-VsPackage | Initialize-VsPackage").Errors);
            Assert.Empty(Invoke("Initialize-VsPackage -Guid " + package.Id.ToString("B")).Errors);
        }

        [Fact]
        public void AKeyThatIsNoGuidIsListedWithAnEmptyId()
        {
            // A key named notaguid, holding only a Class value, is expected to be listed with
            // Guid.Empty and reported in the verbose output.
            Registry.CurrentUser.CreateSubKey(PackagesKey + @"\notaguid").SetValue("Class", "Some.Class");
            try
            {
                Pipeline listed = Invoke("Get-VsPackage");
                Assert.Contains(listed.Output.Cast<VsPackage>(), p => p.Id == Guid.Empty && p.Class == "Some.Class");
                Assert.Contains("Sub key [notaguid] was not a valid Guid.", listed.Verbose);
            }
            finally
            {
                // The key is deleted so that later listings do not see it.
                Registry.CurrentUser.DeleteSubKey(PackagesKey + @"\notaguid");
            }
        }

        [Fact]
        public void AnUnknownOrNullPackageIsAnErrorAndTheNextInputLoads()
        {
            Guid unknown = Guid.NewGuid();
            // The unknown Guid fails, but the second input still loads, so there is exactly one
            // error. Adding a Guid to a string uses its default hyphenated form, which the
            // expected message assumes.
            Pipeline loaded = Invoke("Initialize-VsPackage", unknown, typeof(PowerGUIVsxPackage).GUID);
            Assert.Equal("Failed to load package [" + unknown + "].", loaded.Errors.Single().Exception.Message);

            // The array is written out so that one null input item is passed; a bare null for the
            // params argument would be a null array.
            ErrorRecord error = Invoke("Initialize-VsPackage", new object[] { null }).Errors.Single();
            Assert.IsType<ArgumentNullException>(error.Exception);
            Assert.Equal(ErrorCategory.InvalidArgument, error.Category);
        }

        [Fact]
        public void AMissingRootKeyEndsGetVsPackage()
        {
            string root = _ide.Ide.RegistryRoot;
            // Appending "-missing" makes the local registry root point at a key that does not
            // exist.
            _ide.Ide.RegistryRoot = root + "-missing";
            try
            {
                Pipeline listed = Invoke("Get-VsPackage");
                Assert.Empty(listed.Output);
                Assert.Equal("Failed to open local registry root key.", listed.Errors.Single().Exception.Message);
            }
            finally
            {
                _ide.Ide.RegistryRoot = root;
            }
        }
    }
}
