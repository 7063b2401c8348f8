using System;
using Uni.Core.Contract.Results;
using Uni.Core.Contract.Results.Interfaces;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.ResourceManagement;
using Uni.Core.Resources;
using Xunit;

namespace Uni.Core.Tests
{
    public class ContractTests
    {
        [Fact]
        public void GlobalizedErrorExceptionCarriesItsCategoryToTheApplicationError()
        {
            var inner = new InvalidOperationException("disk gone");
            var exception = GlobalizedErrorException.Create(ErrorMessageId.USERLAYERBOGUSSIZE,
                new UserLayerBogusSizeCategory { SpecifiedSize = "900", MinimumSize = "1", MaximumSize = "500" }, inner);

            var error = exception.GetError();
            Assert.Equal("The user layer size of 900 GB is outside the allowed range of 1 to 500 GB.", string.Format("{0:M}", error));
            Assert.Equal("disk gone", string.Format("{0:D}", error));
            Assert.Equal("900", error.CategoryData["SpecifiedSize"]);

            // A user layer error shows the resource its category names, or the share's own message.
            var named = GlobalizedErrorException.Create(ErrorMessageId.UserLayerError,
                new DriversNotSignedCategory { MessageResourceId = nameof(ErrorMessages.ULayerUserLayerInUseDefaultMessage) });
            Assert.True(named is IApplicationError<UserLayerErrorCategory>);
            Assert.Equal(ErrorMessages.ULayerUserLayerInUseDefaultMessage, named.GetError().ToString());
            var custom = GlobalizedErrorException.Create(ErrorMessageId.UserLayerError,
                new UserLayerErrorCategory { MessageResourceId = new FormattableResource("Arg0", "Call the help desk: 555").ToString() });
            Assert.Equal("Call the help desk: 555", custom.Message);
        }
    }
}
