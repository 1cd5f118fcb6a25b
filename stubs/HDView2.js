// Stand-in for the viewer script HDView2.js, which is outside code that can't be had here.
// It defines only what HDView.htm calls and shows the pyramid file and physical size it is handed.
var HDView = {
    show: function (element, pyramidFile, physicalWidth, physicalHeight) {
        element.textContent = "Pyramid: " + pyramidFile + ", physical size: " +
            physicalWidth + " x " + physicalHeight + " \u00b5m";
    }
};
